using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Lanlevex.Companion.Controls;
using Lanlevex.Companion.ViewModels;

namespace Lanlevex.Companion;

/// Shows a checkpoint editor or a resume card in the corner of the work
/// area. A resume card dismisses itself after a while; an open draft
/// stays on screen until its author closes it.
public partial class PopupWindow : Window
{
	private readonly object card;
	private readonly bool stays;
	private int seconds;
	private bool closing;
	private readonly DispatcherTimer leave = new() { Interval = TimeSpan.FromSeconds(1) };

	[DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
	private static extern int GetWindowLong(nint window, int index);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
	private static extern int SetWindowLong(nint window, int index, int value);

	/// true while the card is an expanded checkpoint draft and the window
	/// is not closing.
	public bool InUse =>
		!closing && card is CheckpointEditor { Expanded: true };

	public PopupWindow(object content, int visibleSeconds, bool preview = false)
	{
		InitializeComponent();
		Host.Content = content;
		card = content;
		stays = preview;
		seconds = visibleSeconds;
		if (content is CheckpointEditor editor) {
			editor.Closed += Leave;
			editor.PropertyChanged += OnEditorChanged;
		}
		else if (content is ResumeCard card) card.Closed += Leave;
		// The window handle exists only from SourceInitialized on.
		SourceInitialized += (_, _) => HideFromAltTab();
		// placed again whenever its size changes, since it sits against
		// the work area's corner
		SizeChanged += (_, _) => Place();
		Loaded += (_, _) => {
			Place();
			Appear();
			if (card is CheckpointEditor { Expanded: true })
				Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)delegate {
					Activate();
					MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
				});
		};
		// Escape dismisses the card, except while a draft is open
		KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape && !InUse) { e.Handled = true; Leave(); } };
		leave.Tick += (_, _) => Countdown();
		leave.Start();
		// Closing by any route hands an open, edited draft to Abandon, so text is kept even when
		// the window is closed without Leave.
		Closed += (_, _) => { leave.Stop(); (this.card as CheckpointEditor)?.Abandon(); };
	}

	private void Countdown()
	{
		// The countdown stops for previews, an open draft and while the pointer is over the card;
		// it resumes later from the remaining seconds.
		if (stays || InUse || IsMouseOver) return;
		// A visibleSeconds of zero or less leaves on the first counted tick.
		if (--seconds <= 0) Leave();
	}

	/// expanding the editor brings the window forward and gives its first
	/// field keyboard focus
	private void OnEditorChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName != nameof(CheckpointEditor.Expanded) || sender is not CheckpointEditor { Expanded: true })
			return;
		// Input priority runs after pending layout and render work, so the expanded content exists
		// before focus moves into it.
		Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)delegate {
			Activate();
			MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
		});
	}

	private void CopyDraft(object sender, RoutedEventArgs e)
	{
		// Only a button whose DataContext is a copyable editor is handled; other senders are
		// ignored.
		if (sender is not System.Windows.Controls.Button { DataContext: CheckpointEditor { CanCopyDraft: true } card } button)
			return;
		try {
			System.Windows.Clipboard.SetText(card.DraftCopyText);
			button.Content = "Copied";
		}
		catch (System.Runtime.InteropServices.ExternalException) {
			button.Content = "Try copying again";
		}
	}

	private void Place()
	{
		// A preview keeps the position its caller gave it.
		if (stays) return;
		var area = SystemParameters.WorkArea;
		// With a work area right edge of 1920 and a width of 360, Left is 1560.
		Left = area.Right - ActualWidth;
		Top = area.Bottom - ActualHeight;
	}

	private void Appear()
	{
		if (!Motion.Enabled) return;
		BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
		var slide = new TranslateTransform();
		((FrameworkElement)Content).RenderTransform = slide;
		slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(22, 0, TimeSpan.FromMilliseconds(320)) {
			EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
		});
	}

	public void Leave()
	{
		// Leave can be reached from the card's Closed event, Escape and the countdown; only the
		// first call fades the window. Setting closing also makes InUse false.
		if (closing) return;
		closing = true;
		leave.Stop();
		// With motion off the window closes at once; otherwise Close waits for the fade to
		// complete.
		if (!Motion.Enabled) { Close(); return; }
		var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
		fade.Completed += (_, _) => Close();
		BeginAnimation(OpacityProperty, fade);
	}

	private void HideFromAltTab()
	{
		// Tool windows never enter the Alt-Tab list.
		const int ToolWindow = 0x80, ExtendedStyle = -20;
		var window = new WindowInteropHelper(this).Handle;
		// OR-ing keeps the window's existing extended styles.
		SetWindowLong(window, ExtendedStyle, GetWindowLong(window, ExtendedStyle) | ToolWindow);
	}
}
