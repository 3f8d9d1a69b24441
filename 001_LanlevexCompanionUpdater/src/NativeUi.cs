/*
 * Wraps Win32 Task Dialogs and the shell-link COM object for the updater's user interface.
 * AskToInstall builds a custom dialog with one Install button and a checkbox, and Wait shows a
 * marquee dialog that stays open until a Task finishes. Ask, Info and Error all go through Show
 * for simple prompts. CreateShortcut writes a .lnk file through IShellLink and IPersistFile. The
 * private structs and interfaces mirror native layouts and vtable order, so their field and method
 * order must not change.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Lanlevex.Companion.Updater;

internal static class NativeUi
{
    private const string Caption = "Lanlevex Companion";
    /// <summary>
    /// Custom button id that TaskDialogIndirect returns in pressed when Install is chosen;
    /// AskToInstall compares against it, so it must not equal a common-button id such as
    /// CancelButton.
    /// </summary>
    private const int InstallButton = 101;
    /// <summary>
    /// Id of the Cancel common button, which Wait disables, re-enables and presses through dialog
    /// messages.
    /// </summary>
    private const int CancelButton = 2;

    /// <summary>
    /// pressed receives the clicked button id and verified receives the checkbox state; a nonzero
    /// return is a failed HRESULT.
    /// </summary>
    [DllImport("comctl32.dll", EntryPoint = "TaskDialogIndirect", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int TaskDialogIndirect(ref DialogConfig config, out int button, out int radio, [MarshalAs(UnmanagedType.Bool)] out bool verified);

    [DllImport("comctl32.dll", EntryPoint = "TaskDialog", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int TaskDialog(IntPtr parent, IntPtr instance, string title, string heading, string content, int buttons, IntPtr icon, out int pressed);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string name);

    [DllImport("user32.dll", EntryPoint = "LoadIconW")]
    private static extern IntPtr LoadIcon(IntPtr instance, IntPtr name);

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wide, IntPtr extra);

    /// <summary>First-run consent.  Returning null means the user cancelled.</summary>
    public static bool? AskToInstall(string footer)
    {
        // Returns the checkbox state when Install is pressed and null on Cancel or close, so false
        // means install without automatic updates. The button label is kept in unmanaged memory
        // because DialogButton holds a raw pointer, and it must stay valid until the dialog
        // returns.
        var install = Marshal.StringToHGlobalUni("Install Companion");
        var buttons = Marshal.AllocHGlobal(Marshal.SizeOf<DialogButton>());
        try
        {
            // fDeleteOld is false because the freshly allocated block holds no earlier structure
            // to release.
            Marshal.StructureToPtr(new DialogButton { Id = InstallButton, Text = install }, buttons, false);
            var config = new DialogConfig
            {
                Size = (uint)Marshal.SizeOf<DialogConfig>(),
                Flags = 0x02000000 | 0x00000008 | 0x00000010,
                CommonButtons = 0x0008,
                Title = "Install Lanlevex Companion",
                MainInstruction = Caption,
                Content = "Track your PC games and keep your checkpoints in sync.\nInstalls for your Windows account without administrator access.\n\nUpdates never interrupt a game. You can change this in Settings.",
                ButtonCount = 1,
                Buttons = buttons,
                DefaultButton = InstallButton,
                Verification = "Automatically download and install verified updates when I quit Companion",
                Footer = footer,
                Icon = LoadIcon(GetModuleHandle(null), new IntPtr(32512)),
                Instance = GetModuleHandle(null)
            };
            // The flag added here makes the dialog read Icon as a handle, so it is set only when
            // LoadIcon actually returned one.
            if (config.Icon != IntPtr.Zero)
            {
                config.Flags |= 0x00000002;
            }

            // Only a dialog that fails to open throws; any dismissal still yields a pressed id.
            if (TaskDialogIndirect(ref config, out var pressed, out _, out var update) != 0)
            {
                throw new Win32Exception("The installer window could not be opened.");
            }
            return pressed == InstallButton ? update : null;
        }
        finally
        {
            // Runs in finally so the button block and its label are freed even when the dialog
            // throws.
            Marshal.DestroyStructure<DialogButton>(buttons);
            Marshal.FreeHGlobal(buttons);
            Marshal.FreeHGlobal(install);
        }
    }

    public static void Wait(string heading, string text, Task work)
    {
        // The callback runs on the dialog's thread while work runs elsewhere. On creation (0) it
        // starts the marquee and disables Cancel. On each timer notification (4) it checks work
        // and, once it has finished, enables and clicks Cancel to close the window.
        DialogCallback callback = (window, message, _, _, _) =>
        {
            if (message == 0)
            {
                SendMessage(window, DialogMessage.SetProgressBarMarquee, new IntPtr(1), new IntPtr(30));
                SendMessage(window, DialogMessage.Enable, new IntPtr(CancelButton), IntPtr.Zero);
            }
            if (message == 4 && work.IsCompleted)
            {
                SendMessage(window, DialogMessage.Enable, new IntPtr(CancelButton), new IntPtr(1));
                SendMessage(window, DialogMessage.ClickButton, new IntPtr(CancelButton), IntPtr.Zero);
            }
            // The window cannot be closed while the work is still running.
            return message == 2 && !work.IsCompleted ? 1 : 0;
        };
        // Callback is a native function pointer to the delegate above, and Cancel is the only
        // button, so the dialog closes only through the callback's click.
        var config = new DialogConfig
        {
            Size = (uint)Marshal.SizeOf<DialogConfig>(),
            Flags = 0x02000000 | 0x00000800 | 0x00000400,
            CommonButtons = 0x0008,
            Title = "Install Lanlevex Companion",
            MainInstruction = heading,
            Content = text,
            Instance = GetModuleHandle(null),
            Callback = Marshal.GetFunctionPointerForDelegate(callback)
        };
        // Blocks until the callback clicks Cancel; the return value is ignored because the outcome
        // that matters is work's.
        TaskDialogIndirect(ref config, out _, out _, out _);
        // Keeps the delegate reachable until the dialog returns; if it were collected earlier,
        // native code would call into a freed thunk.
        GC.KeepAlive(callback);
        // Re-throws the background install/repair error after the window closes.
        work.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Show returns 0 when the dialog cannot open, so Ask treats that as a no rather than throwing.
    /// </summary>
    public static bool Ask(string heading, string text) => Show(heading, text, 0x0004 | 0x0002, 65533) == 6;

    public static void Info(string heading, string text) => Show(heading, text, 0x0001, 65533);

    public static void Error(string heading, string text) => Show(heading, text, 0x0001, 65534);

    /// <summary>
    /// Uses the simple TaskDialog with no owner window and the shared caption; the icon argument is
    /// passed as a resource id, not as a loaded handle.
    /// </summary>
    private static int Show(string heading, string text, int buttons, int icon)
    {
        var opened = TaskDialog(IntPtr.Zero, IntPtr.Zero, Caption, heading, text, buttons,
            new IntPtr(icon), out var pressed);
        return opened == 0 ? pressed : 0;
    }

    /// <summary>
    /// Configures the link and then persists it through the IPersistFile view of the same COM
    /// object; the existence check turns a save that reports no error but writes nothing into an
    /// IOException.
    /// </summary>
    public static void CreateShortcut(string target, string arguments, string directory, string path)
    {
        var link = (IShellLink)new ShellLink();
        try
        {
            link.SetPath(target);
            link.SetArguments(arguments);
            link.SetWorkingDirectory(directory);
            link.SetDescription(Caption);
            ((IPersistFile)link).Save(path, true);
            if (!File.Exists(path))
            {
                throw new IOException("The shortcut was not written.");
            }
        }
        finally
        {
            // Releases the COM object on every path, so the shell link is not held until
            // finalization.
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>
    /// COM class for the shell link; new creates the object that CreateShortcut casts to
    /// IShellLink.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    private static class DialogMessage
    {
        public const uint ClickButton = 1126;
        public const uint SetProgressBarMarquee = 1131;
        public const uint Enable = 1135;
    }

    private delegate int DialogCallback(IntPtr window, uint message, IntPtr wide, IntPtr extra, IntPtr data);

    /// <summary>
    /// Text must point at a null-terminated UTF-16 string that stays alive until the dialog
    /// returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    private struct DialogButton
    {
        public int Id;
        public IntPtr Text;
    }

    /// <summary>
    /// Field order and byte packing must match the native configuration structure exactly. Size is
    /// taken from this layout, so any added, removed or reordered field breaks every dialog call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    private struct DialogConfig
    {
        public uint Size;
        public IntPtr Parent;
        public IntPtr Instance;
        public int Flags;
        public int CommonButtons;
        [MarshalAs(UnmanagedType.LPWStr)] public string Title;
        public IntPtr Icon;
        [MarshalAs(UnmanagedType.LPWStr)] public string MainInstruction;
        [MarshalAs(UnmanagedType.LPWStr)] public string Content;
        public uint ButtonCount;
        public IntPtr Buttons;
        public int DefaultButton;
        public uint RadioCount;
        public IntPtr Radios;
        public int DefaultRadio;
        [MarshalAs(UnmanagedType.LPWStr)] public string Verification;
        [MarshalAs(UnmanagedType.LPWStr)] public string Expanded;
        [MarshalAs(UnmanagedType.LPWStr)] public string ExpandedControl;
        [MarshalAs(UnmanagedType.LPWStr)] public string CollapsedControl;
        public IntPtr FooterIcon;
        [MarshalAs(UnmanagedType.LPWStr)] public string Footer;
        public IntPtr Callback;
        public IntPtr CallbackData;
        public uint Width;
    }

    /// <summary>
    /// Methods are declared in native vtable order even where unused; removing or reordering an
    /// entry shifts later slots, so SetPath would call the wrong function.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLink
    {
        void GetPath(IntPtr file, int max, IntPtr data, uint flags);
        void GetIDList(out IntPtr list);
        void SetIDList(IntPtr list);
        void GetDescription(IntPtr name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory(IntPtr directory, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments(IntPtr arguments, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short key);
        void SetHotkey(short key);
        void GetShowCmd(out int command);
        void SetShowCmd(int command);
        void GetIconLocation(IntPtr path, int max, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }

    /// <summary>
    /// Only Save is used, but the preceding declarations keep its vtable slot correct.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("0000010B-0000-0000-C000-000000000046")]
    private interface IPersistFile
    {
        void GetClassID(out Guid id);
        [PreserveSig]
        int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string path, uint mode);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string path, [MarshalAs(UnmanagedType.Bool)] bool remember);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string path);
        void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string path);
    }
}
