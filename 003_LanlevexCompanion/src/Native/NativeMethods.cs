using System.Runtime.InteropServices;
using System.Text;

namespace Lanlevex.Companion.Native;

/// <summary>The Win32 calls behind the window monitor, the executable inspector and the hotkey.</summary>
internal static class NativeMethods
{
    public const uint ProcessQueryLimitedInformation = 0x1000;
    public const uint StillActive = 259;
    public const uint MonitorDefaultToNearest = 2;
    public const int WmHotkey = 0x0312;
    public const uint ModNoRepeat = 0x4000;

    public delegate bool EnumWindowsProc(nint window, nint parameter);

    [StructLayout(LayoutKind.Sequential)]
    public struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MonitorInfo { public uint Size; public Rect Monitor, Work; public uint Flags; }

    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(nint window, StringBuilder text, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextLength(nint window);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] public static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static extern bool GetWindowRect(nint window, out Rect rect);
    [DllImport("user32.dll")] public static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] public static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static extern bool UnregisterHotKey(nint window, int id);
    [DllImport("shell32.dll")] public static extern int SHQueryUserNotificationState(out int state);

    [DllImport("kernel32.dll", SetLastError = true)] public static extern nint OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);
    [DllImport("kernel32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder path, ref uint size);
    [DllImport("kernel32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetProcessTimes(nint process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static extern bool GetExitCodeProcess(nint process, out uint code);

    /// <summary>The full path and creation time of a process, or null when it can't be opened.</summary>
    public static (string Path, long StartedAt)? ProcessInfo(uint processId)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == 0) return null;
        try
        {
            var path = new StringBuilder(1024);
            var size = (uint)path.Capacity;
            if (!QueryFullProcessImageName(process, 0, path, ref size) || !GetProcessTimes(process, out var creation, out _, out _, out _)) return null;
            return (path.ToString(), creation);
        }
        finally { CloseHandle(process); }
    }

    public static bool IsAlive(uint processId, long startedAt)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == 0) return false;
        try
        {
            return GetExitCodeProcess(process, out var code) && code == StillActive
                && GetProcessTimes(process, out var creation, out _, out _, out _) && creation == startedAt;
        }
        finally { CloseHandle(process); }
    }

    public static string WindowTitle(nint window)
    {
        var text = new StringBuilder(GetWindowTextLength(window) + 1);
        GetWindowText(window, text, text.Capacity);
        return text.ToString();
    }

    /// <summary>Whether the window covers the whole monitor it is on.</summary>
    public static bool CoversMonitor(nint window)
    {
        var info = new MonitorInfo { Size = (uint)Marshal.SizeOf<MonitorInfo>() };
        return GetWindowRect(window, out var rect) && GetMonitorInfo(MonitorFromWindow(window, MonitorDefaultToNearest), ref info)
            && rect.Left <= info.Monitor.Left && rect.Top <= info.Monitor.Top && rect.Right >= info.Monitor.Right && rect.Bottom >= info.Monitor.Bottom;
    }

    /// <summary>Visible, titled top-level windows without an owner, by process id.</summary>
    public static List<(nint Window, uint ProcessId)> TopLevelWindows()
    {
        var windows = new List<(nint, uint)>();
        EnumWindows((window, _) =>
        {
            // GW_OWNER = 4: owned windows are dialogs and tool windows of another window.
            if (IsWindowVisible(window) && GetWindow(window, 4) == 0 && GetWindowTextLength(window) > 0)
            {
                GetWindowThreadProcessId(window, out var processId);
                windows.Add((window, processId));
            }
            return true;
        }, 0);
        return windows;
    }
}
