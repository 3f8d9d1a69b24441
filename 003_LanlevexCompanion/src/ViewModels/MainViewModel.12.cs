using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Services;
using Microsoft.Win32;

namespace Lanlevex.Companion.ViewModels;

readonly record struct ProcessRun(int Pid, long StartedAt)
{
    // One process ID can be observed by several handles while loading or after restart. Its start time
    // identifies the actual program run that should own session progress and credit.
    public static ProcessRun Of(WindowObservation observation) =>
        new(observation.ProcessId, observation.ProcessStartedAt);
}

public sealed class ActiveSessionItem : Observable
{
    public MainViewModel Owner { get; }
    public ICommand Expand { get; }
    internal WindowObservation Observation { get; set; }
    internal ProcessRun Process => ProcessRun.Of(Observation);
    internal SessionTracker Tracker { get; } = new();
    internal double SampledAt { get; set; }
    internal int SavedSeconds { get; set; }
    internal bool Paused { get; set; }

    public bool Expanded => Owner.IsSelected(this);
    public string Title => Owner.SessionRule(this)?.GameName is { Length: > 0 } g ? g : Observation.Name;
    Cover cover;
    public Cover Cover => cover;
    public string Clock => Format.Clock((int)Owner.SessionDisplaySeconds(this));
    public bool IsCounting => Tracker.IsCounting;
    /// <summary>
    /// A manual pause takes precedence over focus state, so a paused session never reads as out of
    /// focus.
    /// </summary>
    public string Status => Paused ? "Paused" : IsCounting ? "Tracking" : "Paused out of focus";
    bool counting;
    string status = "";

    internal ActiveSessionItem(MainViewModel owner, WindowObservation observation)
    {
        Owner = owner;
        Observation = observation;
        Expand = new RelayCommand(_ => Owner.ToggleSession(this));
        cover = new Cover(observation.Name, null);
    }

    // Expansion is ephemeral and never part of observation refresh.
    internal void RefreshSelection() => Changed(nameof(Expanded));
    internal void RefreshClock() => Changed(nameof(Clock));

    // Catalog names can arrive after the first observation, so the cover and title follow the session rule.
    internal void Refresh() {
        // Title is re-raised only when the cover actually changed, since both derive from the same
        // session rule.
        if (Set(ref cover, new(Title, Owner.SessionRule(this)?.CoverUrl), nameof(Cover))) Changed(nameof(Title));
        Set(ref counting, IsCounting, nameof(IsCounting));
        Set(ref status, Status, nameof(Status));
        RefreshClock();
    }
}
