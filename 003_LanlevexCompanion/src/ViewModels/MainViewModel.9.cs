/*
 * Lets the user pick a program to play, ignore, map or repair, and runs the set of concurrent
 * active game sessions: selecting, reordering, per-tick sampling, proposals for extra detected
 * games, pausing, removing, finishing and crash-recovery snapshots. It also exposes the state of
 * the settings panel for managing ignored apps and tracked games. ActiveSessions, selectedSession,
 * proposals, declined, seed, state.Rules and state.SessionOrder are shared by nearly every method
 * here. Each async path re-checks the sheet, the signed-in identity or a generation counter after
 * its await, so a result that finishes late cannot act on a changed UI or account.
 */
using System.IO;
using System.Windows;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Services;

namespace Lanlevex.Companion.ViewModels;

public sealed partial class MainViewModel : Observable, IDisposable
{
    /// <summary>
    /// Shows the sheet at once with recent programs only, then lists running programs on a worker
    /// thread; preview mode skips that listing and keeps the recent-only list.
    /// </summary>
    private async Task OpenAppPickerAsync(ProgramPickerPurpose purpose)
    {
        // For every purpose except Play, settings is hidden while the sheet is up,
        // returnToSettings is set, and the rules-management view is remembered before SettingsOpen
        // goes false.
        if (purpose is not ProgramPickerPurpose.Play)
        {
            returnToSettings = true;
            RememberRulesManagementForPicker();
            SettingsOpen = false;
        }
        programPickerPurpose = purpose;
        SheetTitle = purpose switch
        {
            ProgramPickerPurpose.Ignore => "Choose an app to ignore",
            ProgramPickerPurpose.RepairIgnore => "Repair ignored app",
            ProgramPickerPurpose.Map => "Choose a game's program",
            _ => "Which app is your game?",
        };
        SheetMessage = "Choose a running or recently used program.";
        if (purpose == ProgramPickerPurpose.RepairIgnore)
        {
            SheetMessage = "Choose the same executable name from its new install location.";
        }
        SheetPickingApp = true;
        SheetOpen = true;
        PopulatePrograms([]);
        if (preview)
        {
            return;
        }
        string[] open = await Task.Run(WindowMonitor.ListPrograms, stop.Token);
        // The user may have closed the sheet or reopened it for another purpose during the await;
        // only a picker that is still the same one receives the running list.
        if (SheetOpen && SheetPickingApp && programPickerPurpose == purpose)
        {
            PopulatePrograms(open);
        }
    }
    /// <summary>
    /// Order of preference is running programs, then recentApps, then state.RecentPrograms;
    /// Distinct keeps the first spelling, so a running "C:\G\a.exe" and a recent "c:\g\a.exe"
    /// appear once, in the running position. The cap of 30 applies after CanPickProgram filters.
    /// </summary>
    private void PopulatePrograms(IEnumerable<string> open)
    {
        IEnumerable<string> programs = open
            .Concat(recentApps.Select(static app => app.Path))
            .Concat(state.RecentPrograms)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(CanPickProgram)
            .Take(30);
        AppChoices.Replace(programs.Select(CreateProgramChoice));
    }
    private async Task BrowseAsync()
    {
        // Only Ignore gets the ignore title; Play, Map and RepairIgnore all use the game-program
        // title. A null or empty result means the dialog was cancelled, and the sheet is
        // re-checked because it may have closed while the dialog was open.
        string choice = await Ui.PickProgramAsync(programPickerPurpose == ProgramPickerPurpose.Ignore ? "Choose a program to ignore" : "Choose the game's program");
        if (choice != null && choice.Length > 0 && SheetOpen && SheetPickingApp)
        {
            await ChooseProgramAsync(Path.GetFullPath(choice));
        }
    }
    /// <summary>
    /// Ignore closes the sheet right away; RepairIgnore closes it only on success and otherwise
    /// leaves the error message showing. Play with a confirmed rule tries to start tracking
    /// directly, and every other case goes to the game picker.
    /// </summary>
    private async Task ChooseProgramAsync(string path)
    {
        if (programPickerPurpose == ProgramPickerPurpose.Ignore)
        {
            IgnoreApp(path, null);
            CloseSheet();
            return;
        }
        if (programPickerPurpose == ProgramPickerPurpose.RepairIgnore)
        {
            if (await RepairIgnoredRuleAsync(path))
            {
                CloseSheet();
            }
            return;
        }
        TrackingRule? existing = RuleFor(path);
        // A confirmed rule here is one that is not blocked, not provisional and not per-session;
        // preview never starts a real session.
        if (programPickerPurpose == ProgramPickerPurpose.Play
            && existing is not null && !existing.Blocked && !existing.Provisional
            && !existing.PerSession && !preview)
        {
            // The identity is captured before the await so a sign-out or account switch during the
            // scan discards the result.
            var owner = state.Identity;
            WindowObservation? running = await Task.Run(
                () => WindowMonitor.FindRunningGames([existing], new HashSet<string>(), 1).FirstOrDefault(),
                stop.Token);
            // The result is dropped if the view model was disposed, the sheet closed or changed
            // purpose, the identity object changed, or the path now matches a different rule.
            if (disposed || !SheetOpen || !SheetPickingApp
                || programPickerPurpose != ProgramPickerPurpose.Play
                || !ReferenceEquals(owner, state.Identity) || RuleFor(path) != existing)
            {
                return;
            }
            if (running is not null && StartPickedSession(running, existing.GameId) is not null)
            {
                CloseSheet();
                return;
            }
            // A null running means the game isn't open; otherwise StartPickedSession refused, for
            // example because the client is disconnected, locked, paused, the queue is full, or
            // the game is already tracked.
            SheetMessage = running is null
                ? "Open the game to start tracking."
                : "Tracking couldn't start. Check your active sessions and tracking settings.";
            return;
        }
        OpenGamePicker(path, false, null, programPickerPurpose == ProgramPickerPurpose.Map,
            programPickerPurpose == ProgramPickerPurpose.Play);
    }
    /// <summary>
    /// Re-points a blocked rule at a moved executable. The chosen file must have the same file
    /// name, ignoring case: an entry for "D:\Old\tool.exe" accepts "E:\New\TOOL.EXE" but not
    /// "E:\New\tool2.exe".
    /// </summary>
    private async Task<bool> RepairIgnoredRuleAsync(string path)
    {
        TrackingRule? oldRule = repairingIgnoredRule;
        var owner = state.Identity;
        string? ownerUid = owner?.Uid;
        // Snapshot of the repair counter; StillCurrent compares it so a newer repair started
        // during the await wins.
        long generation = ignoreRepairGeneration;
        if (oldRule is null || !oldRule.Blocked || !ReferenceEquals(RuleFor(oldRule.Path), oldRule)
            || !string.Equals(Path.GetFileName(path), oldRule.FileName, StringComparison.OrdinalIgnoreCase))
        {
            SheetMessage = "Choose the same executable name to repair this entry.";
            return false;
        }
        TrackingRule? existing = RuleFor(path);
        // Only an active tracking rule on the new path blocks the repair here; blocked or
        // provisional rules there are checked again after inspection.
        if (existing is not null && !existing.Blocked && !existing.Provisional)
        {
            SheetMessage = "That program already has a separate tracking rule.";
            return false;
        }
        // Compares by Uid rather than by reference, so a refreshed identity object for the same
        // user still counts as current, and being signed out both before and after also counts.
        bool StillCurrent()
        {
            var current = state.Identity;
            return !disposed && ignoreRepairGeneration == generation
                && RuleFor(oldRule.Path) == oldRule
                && (current is null && ownerUid is null
                    || current is not null && ownerUid is not null && current.Uid == ownerUid);
        }
        ExeDetails details;
        try
        {
            // Only the listed exceptions, cancellation included, are turned into a message, and
            // only when the repair is still current; any other exception propagates.
            details = await Task.Run(() => ExeInspector.Inspect(path), stop.Token);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or OperationCanceledException)
        {
            if (StillCurrent())
            {
                SheetMessage = "We couldn't read that program's metadata.";
            }
            return false;
        }
        if (!StillCurrent())
        {
            return false;
        }
        TrackingRule? replacement = oldRule.ReidentifyIgnoredApp(path, details);
        if (replacement is null)
        {
            SheetMessage = "This program could not be safely matched to the ignored app.";
            return false;
        }
        // Rules may have changed during inspection, so the path is checked again; a blocked rule
        // there is also rejected when it carries a non-empty identity that differs from the
        // replacement's.
        existing = RuleFor(path);
        if (existing is not null && (!existing.Blocked && !existing.Provisional
            || existing.Blocked && existing.ApplicationIdentity is { Length: > 0 }
                && existing.ApplicationIdentity != replacement.ApplicationIdentity))
        {
            SheetMessage = "That program already has a separate tracking rule.";
            return false;
        }
        // The old rule is removed by reference and its cached identity-read and retry entries are
        // cleared before IgnoreApp adds the new path. Clearing repairingIgnoredRule makes a second
        // call fail the first check.
        state.Rules.RemoveAll(rule => ReferenceEquals(rule, oldRule));
        ignoredIdentityReads.Remove(oldRule.Path);
        ignoredIdentityRetryAt.Remove(oldRule.Path);
        IgnoreApp(path, replacement.ApplicationIdentity);
        repairingIgnoredRule = null;
        return true;
    }
    public bool HasActiveSessions => ActiveSessions.Count > 0;
    public bool HasMultipleSessions => ActiveSessions.Count > 1;
    /// <summary>
    /// Only a count of one is singular; zero reads "0 games".
    /// </summary>
    public string ActiveSessionCount => ActiveSessions.Count == 1 ? "1 game" : $"{ActiveSessions.Count} games";
    public bool CurrentSessionPaused => selectedSession?.Paused == true;
    public string ActiveSessionPauseLabel => CurrentSessionPaused ? "Resume tracking" : "Pause tracking";
    public System.Windows.Input.ICommand PauseActiveSessionCommand { get; }
    public System.Windows.Input.ICommand RemoveActiveSessionCommand { get; }
    internal bool IsSelected(ActiveSessionItem item) => ReferenceEquals(selectedSession, item);
    internal TrackingRule? SessionRule(ActiveSessionItem item) => RuleFor(item.Observation.Path);
    /// <summary>
    /// The first rule in state.Rules whose Matches accepts the path wins, so rule order decides
    /// overlaps.
    /// </summary>
    private TrackingRule? RuleFor(string path) => state.Rules.FirstOrDefault(r => r.Matches(path));
    private ActiveSessionItem? SessionFor(string path) => ActiveSessions.FirstOrDefault(item => SamePath(item.Observation.Path, path));
    /// <summary>
    /// Among counting sessions, foreground ones come first (descending puts true before false),
    /// then the earliest process start. The first with a recording that has a GameId is used, or
    /// null if there is none.
    /// </summary>
    private RecordedSession? PresenceSession => ActiveSessions
        .Where(item => item.IsCounting)
        .OrderByDescending(item => item.Observation.Foreground)
        .ThenBy(item => item.Process.StartedAt)
        .Select(item => item.Tracker.Current)
        .FirstOrDefault(recording => !string.IsNullOrEmpty(recording?.GameId));
    internal double SessionDisplaySeconds(ActiveSessionItem item)
        => item.SavedSeconds + CurrentSegmentSeconds(item);
    /// <summary>
    /// Extrapolates between samples while counting, clamped to 0–2 seconds: sampled at 100.0 with
    /// the clock at 101.5 adds 1.5, and with the clock at 105 adds only 2.
    /// </summary>
    private double CurrentSegmentSeconds(ActiveSessionItem item)
        => (item.Tracker.Current?.ActiveSeconds ?? 0)
           + (item.IsCounting ? Math.Clamp(clock.Elapsed.TotalSeconds - item.SampledAt, 0, 2) : 0);
    /// <summary>
    /// Ignores an item that is already selected or no longer listed. Both the old and new items
    /// refresh so their selection state updates, and label editing is cancelled.
    /// </summary>
    internal void SelectSession(ActiveSessionItem item)
    {
        if (IsSelected(item) || !ActiveSessions.Contains(item))
        {
            return;
        }
        ActiveSessionItem? previous = selectedSession;
        selectedSession = item;
        EditingLabel = false;
        previous?.RefreshSelection();
        item.RefreshSelection();
        UpdateHero();
    }
    /// <summary>
    /// Clicking the selected session clears the selection; clicking any other one selects it.
    /// </summary>
    internal void ToggleSession(ActiveSessionItem item)
    {
        if (!IsSelected(item))
        {
            SelectSession(item);
            return;
        }
        selectedSession = null;
        EditingLabel = false;
        item.RefreshSelection();
        UpdateHero();
    }
    /// <summary>
    /// With [A,B,C,D], moving A after C gives target 2→3, then 2 because removing A shifts later
    /// items up, and yields [B,C,A,D]. Moving D before B keeps target 1 and yields [A,D,B,C]. The
    /// saved order puts the current list first, then previously saved paths, deduped ignoring case.
    /// </summary>
    public void MoveSession(ActiveSessionItem source, ActiveSessionItem target, bool after)
    {
        int sourceIndex = ActiveSessions.IndexOf(source);
        int targetIndex = ActiveSessions.IndexOf(target);
        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
        {
            return;
        }
        if (after)
        {
            targetIndex++;
        }
        if (sourceIndex < targetIndex)
        {
            targetIndex--;
        }
        if (sourceIndex == targetIndex)
        {
            return;
        }
        ActiveSessions.Move(sourceIndex, targetIndex);
        state.SessionOrder = ActiveSessions.Select(item => item.Observation.Path)
            .Concat(state.SessionOrder)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MinimumSeconds)
            .ToList();
        Save();
    }
    /// <summary>
    /// Runs once per sample. Proposal and decline entries for exited processes are dropped first.
    /// Sessions whose process exited, whose rule vanished or became ignored are ended, and time is
    /// kept unless ignored. The candidate is considered after existing sessions are updated.
    /// </summary>
    private void SampleSessions(WindowObservation? candidate, WindowObservation? foreground,
        HashSet<ProcessRun> exited, double sampleAt)
    {
        long now = Now();
        ProcessRun foregroundRun = foreground is null ? default : ProcessRun.Of(foreground);
        var changed = false;
        foreach (ProcessRun run in exited)
        {
            changed |= proposals.Remove(run);
            declined.Remove(run);
        }
        // Iterates a snapshot because EndSession removes items from ActiveSessions.
        foreach (ActiveSessionItem item in ActiveSessions.ToArray())
        {
            TrackingRule? rule = SessionRule(item);
            bool ignored = IsIgnoredRule(rule);
            if (exited.Contains(item.Process) || rule is null || ignored)
            {
                EndSession(item, skipRelaunch: false, keepTime: !ignored);
                continue;
            }
            item.Observation = item.Observation with { Foreground = foregroundRun == item.Process };
            // A paused session ticks with a null observation so its tracker stops counting while
            // the session stays listed; a returned recording is a finished segment whose time
            // moves into SavedSeconds.
            RecordedSession? finished = item.Tracker.Tick(
                item.Paused ? null : item.Observation, state.Rules, now, sampleAt,
                suspended: false, running: true, trackInBackground: TrackGamesInBackground,
                keepOpenWhileRunning: true);
            item.SampledAt = sampleAt;
            if (finished is not null)
            {
                item.SavedSeconds += finished.ActiveSeconds;
                Finished(finished);
            }
            item.Refresh();
        }
        if (candidate is not null)
        {
            ConsiderSession(candidate, now, sampleAt);
        }
        if (changed)
        {
            RefreshLists();
        }
    }
    /// <summary>
    /// Rejects runs without a valid pid or start time, declined runs, paths already tracked, full
    /// capacity, and paths with no rule or an ignored rule.
    /// </summary>
    private void ConsiderSession(WindowObservation observation, long now, double sampleAt)
    {
        var run = ProcessRun.Of(observation);
        if (run.Pid <= 0 || run.StartedAt <= 0 || declined.Contains(run)
            || SessionFor(observation.Path) is not null || ActiveSessions.Count >= MaxActiveSessions)
        {
            return;
        }
        TrackingRule? rule = RuleFor(observation.Path);
        if (rule is null || IsIgnoredRule(rule))
        {
            return;
        }
        // RefreshHost can change the rules, so the rule is looked up and the ignore check
        // repeated.
        RefreshHost(observation);
        rule = RuleFor(observation.Path);
        if (IsIgnoredRule(rule))
        {
            return;
        }
        // One game should not have two active sessions.
        if (rule.GameId.Length > 0 && ActiveSessions.Any(item => SessionRule(item)?.GameId == rule.GameId))
        {
            return;
        }
        // Tracking starts directly for a confirmed rule, or when nothing is active and the window
        // is foreground or background tracking is allowed by the rule or the setting. With other
        // sessions active, an unconfirmed rule becomes a proposal; with none active and no such
        // allowance, nothing happens.
        if ((rule is not null && !rule.Provisional && !rule.PerSession)
            || (!HasActiveSessions && (observation.Foreground || rule.TrackInBackground || TrackGamesInBackground)))
        {
            foreach (ProcessRun old in proposals
                .Where(pair => SamePath(pair.Value.Path, observation.Path))
                .Select(pair => pair.Key).ToArray())
            {
                proposals.Remove(old);
            }
            ActiveSessionItem tracked = BeginSession(observation, now, sampleAt);
            // A pending seed is applied only to the exact process run it was recorded for,
            // backdating the new tracker by its seconds once.
            if (seed is { } pending && pending.Process == run)
            {
                tracked.Tracker.Backdate(pending.Seconds);
                seed = null;
            }
        }
        else if (HasActiveSessions && proposals.Count < MaxProposals)
        {
            // A second unknown executable may be a sibling process from the same app.
            // Suppress same-location or same-identity proposals until the first prompt is resolved.
            string identity = rule.ApplicationIdentity;
            bool equivalentPending = proposals.Values.Any(existing => SamePath(existing.Path, observation.Path)
                || (identity.Length > 0 && RuleFor(existing.Path)?.ApplicationIdentity == identity));
            // TryAdd fails if this run is already proposed. A seed for the same path is dropped
            // rather than applied, and the notification is sent only when the window is hidden.
            if (!equivalentPending && proposals.TryAdd(run, observation))
            {
            if (seed is { } pending && SamePath(pending.Path, observation.Path))
            {
                seed = null;
            }
            RefreshLists();
            if (!WindowVisible)
            {
                Notify?.Invoke("Another game was detected", "Open Lanlevex Companion to choose whether to track it.");
            }
            }
        }
    }
    /// <summary>
    /// The first tick opens the tracker's recording right away. Insertion goes after every session
    /// ranked at or before this one; unranked paths use int.MaxValue, so they land last in arrival
    /// order. With order [X,Y] and list [X,Z], a new Y is inserted at 1, giving [X,Y,Z].
    /// </summary>
    private ActiveSessionItem BeginSession(WindowObservation observation, long now, double sampleAt)
    {
        var item = new ActiveSessionItem(this, observation) { SampledAt = sampleAt };
        item.Tracker.Tick(observation, state.Rules, now, sampleAt,
            suspended: false, running: true, trackInBackground: TrackGamesInBackground, keepOpenWhileRunning: true);
        item.Refresh();
        int order = OrderFor(observation.Path);
        int insert = ActiveSessions.TakeWhile(existing => OrderFor(existing.Observation.Path) <= order).Count();
        ActiveSessions.Insert(insert, item);
        if (selectedSession is null)
        {
            SelectSession(item);
        }
        ChangedSessionCount();
        RefreshLists();
        return item;
    }
    /// <summary>
    /// Returns null when the client can't record, when capacity is reached, when the game already
    /// has a session, or when the path's rule is missing, blocked or for another game. An existing
    /// session for the path is selected and returned instead of starting a second.
    /// </summary>
    private ActiveSessionItem? StartPickedSession(WindowObservation observation, string gameId)
    {
        if (!Connected || locked || Paused || QueueFull)
        {
            return null;
        }
        ActiveSessionItem? existingSession = SessionFor(observation.Path);
        if (existingSession is not null)
        {
            SelectSession(existingSession);
            return existingSession;
        }
        if (ActiveSessions.Count >= MaxActiveSessions
            || ActiveSessions.Any(item => SessionRule(item)?.GameId == gameId))
        {
            return null;
        }
        TrackingRule? rule = RuleFor(observation.Path);
        if (rule is null || rule.Blocked || rule.GameId != gameId)
        {
            return null;
        }
        // Clearing any proposal or decline for this run keeps it from being prompted for or
        // skipped later while it is tracked.
        var run = ProcessRun.Of(observation);
        proposals.Remove(run);
        declined.Remove(run);
        ActiveSessionItem tracked = BeginSession(observation, Now(), clock.Elapsed.TotalSeconds);
        SelectSession(tracked);
        UpdateHero();
        Save();
        return tracked;
    }
    // Insert sorted by user order and detection order (unranked ones keep arrival order).
    private int OrderFor(string path)
    {
        int rank = state.SessionOrder.FindIndex(item => SamePath(item, path));
        return rank >= 0 ? rank : int.MaxValue;
    }
    /// <summary>
    /// Built lazily from proposals; entries whose rule disappeared or became ignored are skipped
    /// but stay in the dictionary until their process exits or they are accepted.
    /// </summary>
    private IEnumerable<AttentionItem> SessionProposals()
    {
        foreach (var (process, observation) in proposals)
        {
            TrackingRule? rule = RuleFor(observation.Path);
            if (rule is not null && !IsIgnoredRule(rule))
            {
                yield return new AttentionItem
                {
                    Path = observation.Path, Exe = observation.FileName,
                    Title = "Track " + rule.GameName + " too?",
                    Detail = "Your other sessions will continue.",
                    Action = "Track",
                    Choose = new AsyncCommand(_ => AcceptProposalAsync(process)),
                    Skip = new RelayCommand(_ =>
                    {
                        proposals.Remove(process);
                        declined.Add(process);
                        RefreshLists();
                    }),
                    Ignore = new RelayCommand(_ => IgnoreApp(observation.Path, null)),
                };
            }
        }
    }
    /// <summary>
    /// Capacity is checked before the await so the user gets a message. IsRunning matches both pid
    /// and start time, so a reused pid doesn't count.
    /// </summary>
    private async Task AcceptProposalAsync(ProcessRun process)
    {
        if (!proposals.TryGetValue(process, out WindowObservation? observation))
        {
            return;
        }
        if (ActiveSessions.Count >= MaxActiveSessions)
        {
            ShowInfo("Active sessions are full", $"You can track up to {MaxActiveSessions} games at once.");
            return;
        }
        bool running = await Task.Run(() => WindowMonitor.IsRunning(process.Pid, process.StartedAt), stop.Token);
        // If another click already consumed this proposal during the await, Remove fails and
        // nothing starts twice.
        if (!proposals.Remove(process))
        {
            return;
        }
        TrackingRule? rule = RuleFor(observation.Path);
        if (running && Connected && !locked && !Paused && !QueueFull && rule is not null && !IsIgnoredRule(rule)
            && ActiveSessions.Count < MaxActiveSessions && SessionFor(observation.Path) is null
            && (rule.GameId.Length == 0 || !ActiveSessions.Any(item => SessionRule(item)?.GameId == rule.GameId)))
        {
            // Foreground is forced false here; the next sample recomputes it. A provisional rule
            // opens the game picker with the current recording's id so the user can name the game.
            ActiveSessionItem tracked = BeginSession(
                observation with { Foreground = false }, Now(), clock.Elapsed.TotalSeconds);
            if (rule.Provisional)
            {
                OpenGamePicker(tracked.Observation.Path, false,
                    tracked.Tracker.Current?.Id, false, false);
            }
            UpdateHero();
            Save();
        }
        // Runs on every path past the await so the consumed proposal disappears from the list even
        // when tracking didn't start.
        RefreshLists();
    }
    private async Task PauseActiveAsync()
    {
        ActiveSessionItem? item = selectedSession;
        if (item is null)
        {
            return;
        }
        // Only pausing asks for confirmation; resuming happens immediately.
        bool pause = !item.Paused;
        if (pause && !await Ui.ConfirmAsync("Pause tracking?",
            "Pause tracking for " + item.Title + "? Your other sessions will continue."))
        {
            return;
        }
        // The session may have ended while the dialog was open.
        if (!ActiveSessions.Contains(item))
        {
            return;
        }
        item.Paused = !item.Paused;
        item.Tracker.PauseCounting();
        item.Refresh();
        // Pulls the next sync forward to at most one second away.
        nextSync = Math.Min(nextSync, Now() + 1000);
        UpdateHero();
        Save();
    }
    private async Task RemoveActiveAsync()
    {
        if (selectedSession is not { } item
            || !await Ui.ConfirmAsync("Remove active session?",
                "Stop tracking " + item.Title + " and remove it from Active sessions? Playtime of at least one minute will be saved."))
        {
            return;
        }
        // skipRelaunch adds the run to declined, so the still-running process isn't picked up
        // again on the next sample.
        EndSession(item, skipRelaunch: true, keepTime: true);
        UpdateHero();
        Save();
    }
    /// <summary>
    /// When the removed item was selected, selection moves to the item now at the same index, or to
    /// the last one: removing index 2 of 3 selects the new index 1.
    /// </summary>
    private void EndSession(ActiveSessionItem item, bool skipRelaunch, bool keepTime)
    {
        int index = ActiveSessions.IndexOf(item);
        if (index < 0)
        {
            return;
        }
        if (skipRelaunch)
        {
            declined.Add(item.Process);
        }
        ActiveSessions.RemoveAt(index);
        if (ReferenceEquals(selectedSession, item))
        {
            selectedSession = null;
            EditingLabel = false;
            if (ActiveSessions.Count > 0)
            {
                SelectSession(ActiveSessions[Math.Min(index, ActiveSessions.Count - 1)]);
            }
        }
        // The tracker is always finished; keepTime only decides whether the recording is passed to
        // Finished.
        RecordedSession finished = item.Tracker.Finish();
        if (keepTime)
        {
            Finished(finished);
        }
        ChangedSessionCount();
    }
    /// <summary>
    /// The list is cleared before finishing so nothing observes half-ended sessions. savingBatch
    /// stays set for the whole loop and is reset in finally even if Finished throws. Proposals and
    /// the seed are discarded, but declined runs are kept.
    /// </summary>
    private void FinishAllSessions(bool keepTime = true)
    {
        ActiveSessionItem[] items = ActiveSessions.ToArray();
        ActiveSessions.Clear();
        selectedSession = null;
        EditingLabel = false;
        proposals.Clear();
        seed = null;
        savingBatch = true;
        try
        {
            foreach (ActiveSessionItem item in items)
            {
                RecordedSession finished = item.Tracker.Finish();
                if (keepTime)
                {
                    Finished(finished);
                }
            }
        }
        finally
        {
            savingBatch = false;
        }
        ChangedSessionCount();
        RefreshLists();
    }
    private void ChangedSessionCount()
    {
        Changed(nameof(HasActiveSessions));
        Changed(nameof(HasMultipleSessions));
        Changed(nameof(ActiveSessionCount));
    }
    private void SaveSessionRecovery()
    {
        // Sessions without a current recording are skipped; the first recording in list order goes
        // to Recovery and the rest to AdditionalRecovery, so with none Recovery becomes null and
        // the list empty.
        RecordedSession[] recordings = ActiveSessions.Select(item => item.Tracker.Current).OfType<RecordedSession>().ToArray();
        state.Recovery = recordings.FirstOrDefault();
        state.AdditionalRecovery = recordings.Skip(1).ToList();
    }
    /// <summary>
    /// rulesManagementKind is null when the panel is closed, otherwise "ignored" or "tracked".
    /// </summary>
    public bool RulesManagementOpen => rulesManagementKind is not null;
    public bool ManagingIgnoredApps => rulesManagementKind == "ignored";
    public bool ManagingTrackedGames => rulesManagementKind == "tracked";
    /// <summary>
    /// Any kind other than "ignored", including null, falls back to the tracked-games text.
    /// </summary>
    public string RulesManagementTitle => ManagingIgnoredApps ? "Ignored apps" : "Tracked games";
    public string RulesManagementDescription => ManagingIgnoredApps
        ? "These programs will never prompt you to choose a game."
        : "Choose a game name for each executable. These matches are tracked automatically.";
    public bool RulesManagementEmpty => ManagingIgnoredApps && IgnoredApps.Count == 0
        || ManagingTrackedGames && TrackedGames.Count == 0;
    public string RulesManagementEmptyMessage => ManagingIgnoredApps
        ? "No ignored apps yet. Use + to ignore an app."
        : "No tracked games yet. Use + to add a game.";
    public string IgnoredAppsButtonLabel => IgnoredApps.Count > 0 ? $"Manage ignored apps ({IgnoredApps.Count})" : "Manage ignored apps";
    public string TrackedGamesButtonLabel => TrackedGames.Count > 0 ? $"Manage tracked games ({TrackedGames.Count})" : "Manage tracked games";
    /// <summary>
    /// Each command is created on first access and then reused.
    /// </summary>
    public System.Windows.Input.ICommand OpenIgnoredAppsCommand => openIgnoredAppsCommand ??= new RelayCommand(_ => OpenRulesManagement("ignored"));
    public System.Windows.Input.ICommand OpenTrackedGamesCommand => openTrackedGamesCommand ??= new RelayCommand(_ => OpenRulesManagement("tracked"));
    public System.Windows.Input.ICommand CloseRulesManagementCommand => closeRulesManagementCommand ??= new RelayCommand(_ => CloseRulesManagement());
    /// <summary>
    /// Raises change notifications for every property derived from rulesManagementKind and the two
    /// list counts, so bindings refresh together after the kind changes.
    /// </summary>
    private void NotifyRulesManagementState()
    {
        Changed(nameof(RulesManagementOpen));
        Changed(nameof(ManagingIgnoredApps));
        Changed(nameof(ManagingTrackedGames));
        Changed(nameof(RulesManagementTitle));
        Changed(nameof(RulesManagementDescription));
        Changed(nameof(RulesManagementEmpty));
        Changed(nameof(RulesManagementEmptyMessage));
        Changed(nameof(IgnoredAppsButtonLabel));
        Changed(nameof(TrackedGamesButtonLabel));
    }
    /// <summary>
    /// Settings is opened first if needed, since the panel is shown inside it.
    /// </summary>
    private void OpenRulesManagement(string kind)
    {
        if (!SettingsOpen)
        {
            SettingsOpen = true;
        }
        rulesManagementKind = kind;
        NotifyRulesManagementState();
    }
}
