/*
 * Builds the home shelf of recently played games and launches them. It also handles the one-time
 * question about starting with Windows, fills in sample state for popup previews, runs the
 * ownership dialog and rebuilds the settings lists of ignored apps and tracked games. The
 * ownership flow goes open, sync the session if it is still pending, request "ownershipOptions",
 * then ApplyOwnershipOptions. Save sends the choices and applies the reply the same way. The
 * session id and identity captured when the dialog opens are checked again after every await, so a
 * late reply is dropped once the dialog closes, the account changes or the connection drops.
 * ApplyOwnershipOptions sets the baselines that OwnershipCanSave and the save payload depend on.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Native;
using Lanlevex.Companion.Services;
using Microsoft.Win32;

namespace Lanlevex.Companion.ViewModels;

public sealed partial class MainViewModel : Observable, IDisposable
{
    void RefreshShelf()
    {
        // Sorting newest first before GroupBy matters because GroupBy keeps keys in order of first
        // appearance and keeps source order inside each group. Each group's first element is
        // therefore that game's latest session, and Take(5) yields the five most recently played
        // distinct games. Sessions with an empty GameId are dropped.
        var recent = state.Pending.Concat(state.History).Where(s => s.GameId.Length > 0).OrderByDescending(s => s.EndedAt).GroupBy(s => s.GameId).Take(5).ToList();
        var items = new List<(JumpItem Item, TrackingRule? Rule)>();
        foreach (var group in recent)
        {
            var last = group.First();
            // Only a rule that is not blocked, provisional or per-session can launch the game.
            // With no such rule, Play does nothing because StartGame returns on a null rule.
            var rule = state.Rules.FirstOrDefault(r => r.Matches(last.Path) && r is { Blocked: false, Provisional: false, PerSession: false });
            // The subtitle reads "Just now" only when Format.Ago gives "just now" for the end
            // time. Otherwise it shows the day from Format.Day.
            items.Add((new JumpItem { Cover = new Cover(last.GameName, last.CoverUrl), Title = last.GameName, Subtitle = Format.Ago(last.EndedAt, Now()) == "just now" ? "Just now" : Format.Day(last.EndedAt), Play = new RelayCommand(_ => StartGame(rule, last.GameName)) }, rule));
        }
        Shelf.Replace(items.Select(i => i.Item));
        Changed(nameof(HasShelf));
        Changed(nameof(AmbientUrl));
        // In preview every shelf item is playable and no file checks run.
        if (preview) { foreach (var item in items) { item.Item.CanPlay = true; } return; }
        // File.Exists checks run off the UI thread, and each result is posted back. CanPlay is
        // only ever set to true here, and only for items whose rule path passes Startable.
        Task.Run(() =>
        {
            foreach (var item in items)
            {
                if (item.Rule is { } rule && Startable(rule.Path)) { Ui.Post(() => item.Item.CanPlay = true); }
            }
        });
    }
    /// <summary>
    /// Accepts only an existing local .exe outside WindowsApps and XboxGames folders,
    /// case-insensitively. For example, C:\Games\a.exe passes if the file exists, while
    /// \\host\share\a.exe fails on the UNC prefix and a.lnk fails on the extension.
    /// </summary>
    static bool Startable(string path) => path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !path.Contains(@"\windowsapps\", StringComparison.OrdinalIgnoreCase) && !path.Contains(@"\xboxgames\", StringComparison.OrdinalIgnoreCase) && !path.StartsWith(@"\\", StringComparison.Ordinal) && File.Exists(path);
    void StartGame(TrackingRule? rule, string name)
    {
        if (preview || rule is null) { return; }
        try
        {
            var app = rule.Details?.SteamAppId;
            var info = app is > 0 ? new ProcessStartInfo("steam://rungameid/" + app.Value.ToString(CultureInfo.InvariantCulture)) { UseShellExecute = true } : new ProcessStartInfo(rule.Path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(rule.Path) ?? "" };
            // Only the direct-executable route is validated. FileNotFoundException derives from
            // IOException, so it lands in the catch below and shows the "couldn't be started"
            // message.
            if (app is null or <= 0 && !Startable(rule.Path)) { throw new FileNotFoundException(); }
            // Process.Start can return null with shell execute. Any handle it returns is disposed
            // at once, and the started process is not tracked here.
            Process.Start(info)?.Dispose();
            ShowInfo("Starting " + Shorten(name, 30), "Have fun. Your time is kept.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException) { ShowInfo(Shorten(name, 30) + " couldn't be started", "Start it from its own launcher. Your time is still kept."); }
    }
    /// <summary>
    /// Preview shows the question whenever connected and not yet asked. Otherwise it needs
    /// CanUpdate, and startup must not already be enabled.
    /// </summary>
    public bool ShowStartupQuestion => Connected && !state.AskedStartup && (preview || (CanUpdate && !StartWithWindows));
    /// <summary>
    /// A "no" answer still sets AskedStartup and saves it, so the question is asked only once.
    /// </summary>
    void AnswerStartup(bool enable)
    {
        if (enable) { StartWithWindows = true; }
        state.AskedStartup = true;
        Save();
        Changed(nameof(ShowStartupQuestion));
        Changed(nameof(StartWithWindows));
    }
    void PreparePopupPreview(string view)
    {
        state.CanCheckpoint = true;
        // Only the "startup" view clears AskedStartup so the question appears; every other view
        // hides it.
        state.AskedStartup = view != "startup";
        if (view == "detail") { OpenDetail("h4"); }
        if (view == "recent") { showAllRecent = true; }
        if (view == "draft") { state.Drafts.Add(new("h1", "1", "Path of Exile", "", 2880, Now(), 4, "Act three at last.", "", "", false, "Lanlevex couldn't accept this text. Edit it and try again.", "", "", false)); }
        RefreshLists(); Changed(nameof(AccountName)); Changed(nameof(AccountInitial)); Changed(nameof(CanWriteCheckpoints)); Changed(nameof(CheckpointHint));
        if (view is "checkpoint" or "editor")
        {
            // The editor gets no-op callbacks, so nothing done in the preview is stored. Its
            // second argument is true only for the "editor" view.
            var edit = new CheckpointEditor(new("h1", "1", "Diablo II", "pack://application:,,,/Assets/Posters/p02.jpg", 5760, Now(), 0, "", "", "", false, "", "", "", false), view == "editor", _ => { }, _ => { }, _ => { });
            if (view == "editor") { edit.Score = 4.5; edit.Comment = "Finally reached Act IV. The Chaos Sanctuary is as brutal as I remember."; edit.NextStep = "Open the five seals before Diablo"; edit.Status = "playing"; }
            LanleVexequested?.Invoke(edit);
        }
        if (view == "resume") { ResumeRequested?.Invoke(new("2", "Diablo II", 41, "Open the five seals before Diablo", "Finally reached Act IV. The Chaos Sanctuary is as brutal as I remember.", 62, "pack://application:,,,/Assets/Posters/p02.jpg")); }
    }

    public bool OwnershipVisible { get => ownershipVisible; private set => Set(ref ownershipVisible, value); }
    public bool OwnershipLoading { get => ownershipLoading; private set => Set(ref ownershipLoading, value); }
    public string OwnershipMessage { get => ownershipMessage; private set => Set(ref ownershipMessage, value); }
    public bool HasOwnershipMessage => OwnershipMessage.Length > 0;
    /// <summary>
    /// Compares the names now selected against the baseline taken in ApplyOwnershipOptions, using
    /// that set's case-insensitive comparer. With baseline {Steam}, ticking a second platform
    /// enables Save. Unticking it again makes the sets equal and disables Save.
    /// </summary>
    public bool OwnershipCanSave => OwnershipVisible && !OwnershipLoading && !ownershipInitialSelectablePlatforms.SetEquals(OwnershipPlatforms.Where(p => p.IsSelectable && p.Selected).Select(p => p.Name));
    public ICommand OpenSavedOwnershipCommand { get; }
    public ICommand OpenDetailOwnershipCommand { get; }
    public ICommand SaveOwnershipCommand { get; }
    public ICommand CloseOwnershipCommand { get; }

    async Task OpenSavedOwnershipAsync()
    {
        // Opens the session detail first, then the ownership dialog for the same id.
        if (lastSaved?.Id is { Length: > 0 } id) { OpenDetail(id); await OpenOwnershipAsync(id); }
    }

    async Task OpenDetailOwnershipAsync()
    {
        if (Detail?.Id is { Length: > 0 } id) { await OpenOwnershipAsync(id); }
    }

    async Task OpenOwnershipAsync(string sessionId)
    {
        // The OwnershipLoading check stops a second open while one is in flight.
        if (!Connected || preview || OwnershipLoading) { return; }
        var identity = state.Identity;
        if (identity is null) { return; }
        // The captured session id and identity are what every later staleness check compares
        // against. Clearing the platforms keeps a previous game's list from showing while loading.
        OwnershipVisible = true; OwnershipLoading = true; OwnershipMessage = "Checking your connected libraries…"; ownershipSessionId = sessionId; ownershipIdentity = identity; OwnershipPlatforms.Clear();
        Changed(nameof(HasOwnershipMessage)); Changed(nameof(OwnershipCanSave));
        try
        {
            // A false result means the request went stale or the session could not sync. In the
            // second case the sync helper has already set the message.
            if (!await EnsureOwnershipSessionSyncedAsync(sessionId, identity)) { return; }
            var reply = await SendOwnershipAsync("ownershipOptions", new { sessionId }, identity);
            if (!OwnershipRequestStillCurrent(sessionId, identity)) { return; }
            ApplyOwnershipOptions(reply);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception)
        {
            OwnershipMessage = "Couldn't check ownership right now. Try again in a moment.";
            Changed(nameof(HasOwnershipMessage));
        }
        finally { OwnershipLoading = false; Changed(nameof(OwnershipCanSave)); }
    }

    void ApplyOwnershipOptions(JsonElement reply)
    {
        // "currentManual" holds the platforms already chosen manually. A missing array or
        // non-string entries give an empty or smaller set, matched case-insensitively.
        var owned = reply.TryGetProperty("currentManual", out var owner) && owner.ValueKind == JsonValueKind.Array
            ? new HashSet<string>(owner.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? ""), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ownedPlatforms = reply.TryGetProperty("ownedPlatforms", out var serverOwned) && serverOwned.ValueKind == JsonValueKind.Array
            ? new HashSet<string>(serverOwned.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? ""), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With no capabilities object this stays a default (undefined) element, which
        // TryFindCapability treats as having no entries.
        var capabilities = reply.TryGetProperty("capabilities", out var cap) && cap.ValueKind == JsonValueKind.Object ? cap : default;
        OwnershipPlatforms.Clear();
        if (reply.TryGetProperty("platforms", out var platforms) && platforms.ValueKind == JsonValueKind.Array)
        {
            foreach (var platform in platforms.EnumerateArray())
            {
                if (platform.ValueKind != JsonValueKind.String) { continue; }
                var name = platform.GetString()?.Trim() ?? "";
                if (name.Length == 0) { continue; }
                var isOwned = ownedPlatforms.Contains(name);
                var hasCapability = TryFindCapability(capabilities, name, out var capability);
                // A platform without a capability entry is eligible. With one, it is eligible only
                // if "eligible" is the JSON literal true.
                var eligible = !hasCapability || (capability.TryGetProperty("eligible", out var ok) && ok.ValueKind == JsonValueKind.True);
                var reason = hasCapability && capability.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() ?? "" : "";
                var selectable = owned.Contains(name);
                // An item is enabled if it is already a manual choice or eligible, and starts
                // selected if the server says it is owned or it is a manual choice. A reason shows
                // only for an ineligible, unselected platform that has a capability entry. For
                // example, a capability with eligible false and "not_in_steam_library" on an
                // unchosen platform gives a disabled item with the Steam library message.
                var item = new OwnershipPlatformItem { Name = name, IsOwned = isOwned, IsEnabled = selectable || eligible, Reason = hasCapability && !eligible && !selectable ? OwnershipReasonCopy(name, reason) : "", Selected = isOwned || selectable };
                // The subscription lets ticking a box re-evaluate OwnershipCanSave through
                // OwnershipPlatformChanged.
                item.PropertyChanged += OwnershipPlatformChanged;
                OwnershipPlatforms.Add(item);
            }
        }
        // Manual choices the server no longer lists still appear, selected, so they can be seen
        // and cleared.
        foreach (var name in owned.Where(name => !OwnershipPlatforms.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))))
        {
            var item = new OwnershipPlatformItem { Name = name, Selected = true };
            item.PropertyChanged += OwnershipPlatformChanged;
            OwnershipPlatforms.Add(item);
        }
        // This manual baseline is sent as removedPlatforms on save.
        ownershipInitialPlatforms = new HashSet<string>(owned, StringComparer.OrdinalIgnoreCase);
        // This is the baseline OwnershipCanSave compares against. Rebuilding it after each reply
        // resets Save to disabled.
        ownershipInitialSelectablePlatforms = new HashSet<string>(OwnershipPlatforms.Where(p => p.IsSelectable && p.Selected).Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
        OwnershipMessage = OwnershipPlatforms.Count == 0 ? "No ownership platforms are available for this game." : "Choose where you own this game. Playing it does not select a platform automatically.";
        Changed(nameof(HasOwnershipMessage)); Changed(nameof(OwnershipCanSave));
    }

    static bool TryFindCapability(JsonElement capabilities, string platformName, out JsonElement capability)
    {
        capability = default;
        if (capabilities.ValueKind != JsonValueKind.Object) { return false; }
        var normalizedPlatform = GameMatcher.Key(platformName, false);
        foreach (var property in capabilities.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Object) { continue; }
            // Keys match either case-insensitively as given or after GameMatcher.Key on
            // both sides. The first matching object-valued property wins.
            if (string.Equals(property.Name, platformName, StringComparison.OrdinalIgnoreCase) || string.Equals(GameMatcher.Key(property.Name, false), normalizedPlatform, StringComparison.OrdinalIgnoreCase))
            {
                capability = property.Value;
                return true;
            }
        }
        return false;
    }

    async Task SaveOwnershipAsync()
    {
        // The session and identity are copied so a close during the await cannot change what the
        // staleness check compares.
        if (!OwnershipCanSave || ownershipSessionId.Length == 0 || ownershipIdentity is null) { return; }
        var sessionId = ownershipSessionId;
        var identity = ownershipIdentity;
        OwnershipLoading = true; OwnershipMessage = "Saving ownership…"; Changed(nameof(HasOwnershipMessage));
        try
        {
            // Duplicate names are removed case-insensitively before sending.
            var selected = OwnershipPlatforms.Where(p => p.IsSelectable && p.Selected).Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // removedPlatforms carries the whole initial manual set, not just the ones unticked.
            var reply = await SendOwnershipAsync("ownershipSave", new { sessionId, platforms = selected, removedPlatforms = ownershipInitialPlatforms.ToArray() }, identity);
            if (!OwnershipRequestStillCurrent(sessionId, identity)) { return; }
            ApplyOwnershipOptions(reply);
            // Replaces the guidance text that ApplyOwnershipOptions just set.
            OwnershipMessage = "Ownership updated."; Changed(nameof(HasOwnershipMessage));
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception)
        {
            OwnershipMessage = "Couldn't save ownership. Nothing was changed."; Changed(nameof(HasOwnershipMessage));
        }
        finally { OwnershipLoading = false; Changed(nameof(OwnershipCanSave)); }
    }

    /// <summary>
    /// Any other code, including an empty one, falls through to the generic sentence naming the
    /// platform.
    /// </summary>
    static string OwnershipReasonCopy(string platformName, string reason) => reason switch
    {
        "not_in_steam_library" => "This game is not in your connected Steam library.",
        "steam_library_syncing" => "Steam is still syncing. Try again when it finishes.",
        "steam_library_unavailable" => "Steam library verification is temporarily unavailable.",
        _ => platformName + " cannot be selected for this game right now."
    };

    /// <summary>
    /// Emptying the session id and hiding the dialog makes any reply still in flight fail
    /// OwnershipRequestStillCurrent.
    /// </summary>
    void CloseOwnership()
    {
        OwnershipVisible = false;
        ownershipSessionId = "";
        ownershipIdentity = null;
        OwnershipPlatforms.Clear();
        ownershipInitialPlatforms.Clear();
        ownershipInitialSelectablePlatforms.Clear();
        Changed(nameof(OwnershipCanSave));
    }

    // A response is only applied if the locally open session, the account identity, and the
    // connection are all still the ones this request was sent from — so closing a popup or
    // signing out mid-flight cannot mutate whatever happens to be open afterwards.
    bool OwnershipRequestStillCurrent(string sessionId, DeviceIdentity identity)
        => OwnershipVisible && ownershipSessionId == sessionId && ReferenceEquals(state.Identity, identity) && Connected;

    // Requests go out one at a time; one whose account identity or connection changed
    // while it waited is cancelled instead of sent.
    async Task<JsonElement> SendOwnershipAsync(string action, object payload, DeviceIdentity identity)
    {
        // If the wait throws on shutdown, the try is never entered and nothing is released.
        // Release happens only after the slot was taken.
        await network.WaitAsync(stop.Token);
        try
        {
            if (!ReferenceEquals(state.Identity, identity) || !Connected) { throw new OperationCanceledException(stop.Token); }
            return await api.SendAsync(state, action, payload, stop.Token);
        }
        finally { network.Release(); }
    }

    // A session still waiting to sync is synced first, at most twice with a short pause;
    // if it still has not synced, the user is told to try again.
    async Task<bool> EnsureOwnershipSessionSyncedAsync(string sessionId, DeviceIdentity identity)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            if (!OwnershipRequestStillCurrent(sessionId, identity)) { return false; }
            var stillPending = state.Pending.Any(s => s.Id == sessionId);
            if (!stillPending) { return true; }
            await SyncAsync(true);
            if (!state.Pending.Any(s => s.Id == sessionId)) { return true; }
            // The pause comes only between the two attempts. Task.Delay throws on shutdown, and
            // the caller's cancellation filter absorbs it.
            if (attempt == 0) { await Task.Delay(500, stop.Token); }
        }
        OwnershipMessage = "This session is still syncing. Try ownership again in a moment.";
        Changed(nameof(HasOwnershipMessage));
        return false;
    }

    /// <summary>
    /// Only changes to Selected affect whether Save is enabled.
    /// </summary>
    void OwnershipPlatformChanged(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName == nameof(OwnershipPlatformItem.Selected)) { Changed(nameof(OwnershipCanSave)); } }

    public ICommand AddIgnoredAppCommand { get; }
    public ICommand AddTrackedGameCommand { get; }
    void RefreshRules()
    {
        // The lists are rebuilt only while settings are open.
        if (!SettingsOpen) { return; }
        IgnoredApps.Replace(state.Rules.Where(r => r.Blocked).OrderBy(r => r.FileName, StringComparer.CurrentCultureIgnoreCase).Select(RuleItemFor));
        // Tracked games use the same filter as the shelf's launch rule, sorted by game name.
        TrackedGames.Replace(state.Rules.Where(r => !r.Blocked && !r.Provisional && !r.PerSession).OrderBy(r => r.GameName, StringComparer.CurrentCultureIgnoreCase).Select(RuleItemFor));
        NotifyRulesManagementState();
    }
    /// <summary>
    /// A blocked rule is edited through the repair picker. Any other rule closes settings,
    /// remembers the list state and opens the game picker with the flag to return to settings.
    /// </summary>
    RuleItem RuleItemFor(TrackingRule rule) => new() { Rule = rule, Edit = rule.Blocked ? new AsyncCommand(_ => OpenRepairPickerAsync(rule)) : new RelayCommand(_ => { returnToSettings = true; RememberRulesManagementForPicker(); SettingsOpen = false; OpenGamePicker(rule.Path, false, null, true, false); }), Remove = new RelayCommand(_ => RemoveRule(rule)) };
    async Task OpenRepairPickerAsync(TrackingRule rule)
    {
        // Does nothing if the path now resolves to a different rule object than the one shown in
        // the list.
        if (RuleFor(rule.Path) != rule) { return; }
        ignoreRepairGeneration++;
        repairingIgnoredRule = rule;
        returnToSettings = true;
        await OpenAppPickerAsync(ProgramPickerPurpose.RepairIgnore);
    }
    void RemoveRule(TrackingRule rule)
    {
        if (RuleFor(rule.Path) != rule) { return; }
        ignoredIdentityReads.Remove(rule.Path);
        ignoredIdentityRetryAt.Remove(rule.Path);
        // A running session for the path is ended before its rule goes away.
        if (SessionFor(rule.Path) is { } row) { EndSession(row, true, true); }
        // Every rule matching the path is removed, not only this instance.
        state.Rules.RemoveAll(candidate => candidate.Matches(rule.Path));
        // Proposals for the path are dropped from proposals and their keys added to declined.
        foreach (var pair in proposals.Where(pair => rule.Matches(pair.Value.Path)).Select(pair => pair.Key).ToArray()) { proposals.Remove(pair); declined.Add(pair); }
        // Saves first, then refreshes the settings lists, the main lists and the hero area.
        Save(); RefreshRules(); RefreshLists(); UpdateHero();
    }
}
