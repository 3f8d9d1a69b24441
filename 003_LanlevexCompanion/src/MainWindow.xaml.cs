using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Native;
using Lanlevex.Companion.ViewModels;

namespace Lanlevex.Companion;

/// <summary>
/// The main window's host: size, visibility, and the global checkpoint shortcut registered on the
/// window handle.
/// </summary>
public partial class MainWindow : Window
{
    private const int HotkeyId = 0x4C43;
    private readonly MainViewModel model;
    private nint handle;
    private bool capturing;
    private (object Element, Point At)? pressed;

    public MainWindow(MainViewModel model)
    {
        InitializeComponent();
        this.model = model;
        DataContext = model;
        if (model.WindowWidth > 0) Width = model.WindowWidth;
        if (model.WindowHeight > 0) Height = model.WindowHeight;
        SizeChanged += (_, _) => { if (WindowState == WindowState.Normal) model.RememberSize(ActualWidth, ActualHeight); };
        IsVisibleChanged += (_, _) => model.WindowVisible = IsVisible;
        model.CheckpointShortcutRegistrationRequested += Register;
        model.CheckpointShortcutCaptureRequested += () => capturing = true;
        model.UpdatesSectionRequested += () => UpdatesSection.BringIntoView();
        PreviewKeyDown += Capture;
        Closed += (_, _) => model.SetCheckpointShortcutHostAvailable(false);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var source = (HwndSource)PresentationSource.FromVisual(this);
        handle = source.Handle;
        source.AddHook(Hook);
        model.SetCheckpointShortcutHostAvailable(true);
    }

    /// <summary>Registers the gesture as the window's hotkey; null only unregisters.</summary>
    private bool Register(CheckpointShortcutGesture gesture)
    {
        if (handle == 0) return false;
        NativeMethods.UnregisterHotKey(handle, HotkeyId);
        return gesture is null || NativeMethods.RegisterHotKey(handle, HotkeyId, (uint)gesture.Modifiers | NativeMethods.ModNoRepeat, (uint)gesture.Key);
    }

    private nint Hook(nint window, int message, nint wide, nint extra, ref bool handled)
    {
        if (message == NativeMethods.WmHotkey && wide == HotkeyId)
        {
            model.HandleCheckpointShortcut();
            handled = true;
        }
        return 0;
    }

    private void SessionPressed(object sender, MouseButtonEventArgs e) => pressed = (sender, e.GetPosition(this));

    /// <summary>Dragging a pressed active session far enough starts moving it.</summary>
    private void SessionDragged(object sender, MouseEventArgs e)
    {
        if (pressed is not { } start || start.Element != sender || e.LeftButton != MouseButtonState.Pressed || !((UIElement)sender).IsMouseCaptured) return;
        var moved = e.GetPosition(this) - start.At;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        pressed = null;
        var element = (FrameworkElement)sender;
        element.ReleaseMouseCapture();
        DragDrop.DoDragDrop(element, element.DataContext, DragDropEffects.Move);
    }

    /// <summary>A session dropped on another goes before it, or after it when dropped on its lower half.</summary>
    private void SessionDropped(object sender, DragEventArgs e)
    {
        var target = (FrameworkElement)sender;
        if (e.Data.GetData(typeof(ActiveSessionItem)) is ActiveSessionItem source && target.DataContext is ActiveSessionItem item)
            model.MoveSession(source, item, e.GetPosition(target).Y > target.ActualHeight / 2);
    }

    /// <summary>While capturing, the next key press with its modifiers becomes the shortcut; Esc cancels.</summary>
    private void Capture(object sender, KeyEventArgs e)
    {
        if (!capturing) return;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
        e.Handled = true;
        if (key == Key.Escape)
        {
            capturing = false;
            model.CancelCheckpointShortcutCapture();
            return;
        }
        // WPF's ModifierKeys use RegisterHotKey's values: Alt 1, Control 2, Shift 4, Windows 8.
        model.SetCheckpointShortcut(new CheckpointShortcutGesture((int)Keyboard.Modifiers, KeyInterop.VirtualKeyFromKey(key)));
        capturing = model.IsCapturingCheckpointShortcut;
    }
}
