using System.Diagnostics;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Native;

namespace Lanlevex.Companion;

/// <summary>Watches the foreground window and the running processes through Win32.</summary>
public sealed class WindowMonitor
{
    /// <summary>The foreground window's process; null when there is none or it is this app.</summary>
    public WindowObservation? ObserveForeground()
    {
        var window = NativeMethods.GetForegroundWindow();
        return window == 0 ? null : Observation(window, true);
    }

    /// <summary>
    /// The foreground observation as it is (concrete), and again as observed when a rule names its
    /// path, so it may start a session.
    /// </summary>
    public (WindowObservation? observed, WindowObservation? concrete) Observe(IReadOnlyList<TrackingRule> rules)
    {
        var concrete = ObserveForeground();
        return (concrete is not null && rules.Any(rule => rule.Matches(concrete.Path)) ? concrete : null, concrete);
    }

    private static WindowObservation? Observation(nint window, bool foreground)
    {
        NativeMethods.GetWindowThreadProcessId(window, out var processId);
        if (processId == 0 || processId == Environment.ProcessId || NativeMethods.ProcessInfo(processId) is not { } process) return null;
        return new(process.Path, Format.Clean(NativeMethods.WindowTitle(window), 200), (int)processId, process.StartedAt,
            NativeMethods.CoversMonitor(window), foreground);
    }

    public static bool IsRunning(int pid, long startedAt) => pid > 0 && NativeMethods.IsAlive((uint)pid, startedAt);

    /// <summary>Running processes whose path a tracking rule names, skipping the excluded paths.</summary>
    public static IReadOnlyList<WindowObservation> FindRunningGames(IReadOnlyList<TrackingRule> rules, HashSet<string> exclude, int max)
    {
        var found = new List<WindowObservation>();
        var tracked = rules.Where(rule => !rule.Blocked).ToList();
        if (tracked.Count == 0 || max <= 0) return found;
        List<(nint Window, uint ProcessId)>? windows = null;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (found.Count >= max || process.Id == Environment.ProcessId || NativeMethods.ProcessInfo((uint)process.Id) is not { } info) continue;
                if (exclude.Contains(info.Path) || found.Any(game => game.Path.Equals(info.Path, StringComparison.OrdinalIgnoreCase))) continue;
                var rule = tracked.FirstOrDefault(r => r.Matches(info.Path));
                if (rule is null) continue;
                windows ??= NativeMethods.TopLevelWindows();
                var window = windows.FirstOrDefault(w => w.ProcessId == process.Id).Window;
                found.Add(new(info.Path, window == 0 ? rule.GameName : Format.Clean(NativeMethods.WindowTitle(window), 200), process.Id, info.StartedAt,
                    window != 0 && NativeMethods.CoversMonitor(window), false));
            }
        }
        return found;
    }

    /// <summary>
    /// Running programs with a window that nothing knows yet, whose signals are strong enough to
    /// resolve them in the background.
    /// </summary>
    public static IReadOnlyList<WindowObservation> DiscoverRunningGames(HashSet<string> known, int max)
    {
        var found = new List<WindowObservation>();
        foreach (var (window, processId) in NativeMethods.TopLevelWindows())
        {
            if (found.Count >= max) break;
            if (found.Any(game => game.ProcessId == processId) || Observation(window, false) is not { } observation) continue;
            if (known.Contains(observation.Path) || found.Any(game => game.Path.Equals(observation.Path, StringComparison.OrdinalIgnoreCase))) continue;
            // Signals is null for an excluded program.
            if (ExeInspector.Signals(observation.Path, observation.Fullscreen) is { } signals && DetectionPolicy.CanResolveInBackground(signals))
                found.Add(observation);
        }
        return found;
    }

    /// <summary>Full paths of the programs that have visible top-level windows.</summary>
    public static string[] ListPrograms() => NativeMethods.TopLevelWindows()
        .Where(window => window.ProcessId != Environment.ProcessId)
        .Select(window => NativeMethods.ProcessInfo(window.ProcessId)?.Path)
        .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>A Direct3D exclusive full-screen app or presentation mode is running.</summary>
    public static bool ExclusiveFullscreen() =>
        NativeMethods.SHQueryUserNotificationState(out var state) == 0 && state is 3 or 4;
}
