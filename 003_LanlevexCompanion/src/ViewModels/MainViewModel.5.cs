/*
 * Drives the game picker sheet and the app-wide chores around it: preview seeding, saving, pause,
 * lock and shutdown. OpenGamePicker stores the sheet's context in fields and shows local choices.
 * Remote suggestions from LoadCandidatesAsync or results from SearchAsync then replace those
 * choices through ShowChoices. ConfirmChoiceAsync reads the same fields, may import the game and
 * look for its running window, then applies the choice and reports the outcome. Each async step
 * checks again after its awaits that the sheet is still open, the selection unchanged and the
 * device identity the same, so stale results are dropped.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Services;
using Lanlevex.Companion.Updates;
using Brush = System.Windows.Media.Brush;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace Lanlevex.Companion.ViewModels;

/// <summary>The whole app as one view model: detection, tracking, the catalogue loop and every screen.</summary>
public sealed partial class MainViewModel : Observable, IDisposable
{
    /// <summary>
    /// Resets the sheet context that ConfirmChoiceAsync, SearchAsync and RequestGameAsync read
    /// later, so every field is assigned before the sheet opens.
    /// </summary>
    void OpenGamePicker(string path, bool correction, string? sessionId = null, bool mapping = false, bool startTracking = false)
    {
        sheetMapping = mapping;
        sheetStartsTracking = startTracking;
        sheetPath = path;
        sheetCorrection = correction;
        sheetSession = sessionId;
        SheetRecording = false;
        var unresolved = state.Apps.FirstOrDefault(a => a.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        var rule = state.Rules.FirstOrDefault(r => r.Matches(path));
        SheetExe = Path.GetFileName(path);
        SheetHint = Path.GetFileName(Path.GetDirectoryName(path) ?? "") ?? "";
        // The softer title is used only when an unresolved record exists with an empty candidate
        // list and this is not a correction. A null record is not matched by { Count: 0 }, so an
        // unknown path also gets "Which game is this?".
        SheetTitle = correction || unresolved?.Candidates is not { Count: 0 } ? "Which game is this?" : "We couldn't identify this app";
        SheetMessage = "";
        searchText = "";
        Changed(nameof(SearchText));
        // Choices come from the unresolved record's candidates if there is one, otherwise from
        // HostCandidates for a shared host, otherwise none.
        var localChoices = unresolved?.Candidates ?? (DetectionPolicy.IsSharedHost(path) ? HostCandidates(path) : []);
        if (mapping && rule is not null && !rule.Blocked && !rule.Provisional)
        {
            // When mapping a confirmed rule, its game goes first. DistinctBy keeps the first item
            // per id, so a candidate repeating the rule's game is dropped instead of the rule's
            // entry.
            localChoices = [.. new[] { new CatalogGame(rule.GameId, rule.GameName, null, rule.CoverUrl, true) }
                .Concat(localChoices).DistinctBy(game => game.Id)];
        }
        // A correction excludes only the rule in use: every other local match stays available.
        if (correction && rule is not null && !rule.Provisional)
        {
            localChoices = [.. localChoices.Where(c => c.Id != rule.GameId)];
        }
        // Kept so SearchAsync can return to these choices when the query is cleared below two
        // characters.
        sheetLocalChoices = localChoices;
        ShowChoices(localChoices, suggestions: true);
        SheetPickingApp = false;
        SheetOpen = true;
        // A hostname provides no title to match.
        if (localChoices.Count == 0 && Connected && !preview && (mapping || !DetectionPolicy.IsSharedHost(path)))
        {
            // Runs only when nothing local was found, and is not awaited. Only a non-mapping
            // correction passes the rule's game id, so the game being corrected away from is kept
            // out of the remote suggestions too.
            _ = LoadCandidatesAsync(path, correction && !mapping ? rule?.GameId : null);
        }
    }

    async Task LoadCandidatesAsync(string path, string? excludeId)
    {
        // Captured before any await so that a re-pair or unlink during the lookup is caught by the
        // reference comparison below.
        var identity = state.Identity!;
        SheetBusy = true;
        Changed(nameof(NoChoices));
        try
        {
            // Inspecting the executable runs on the thread pool to keep it off the UI thread. The
            // token only stops the work if it is cancelled before it starts.
            var inspected = await Task.Run(() => ExeInspector.Inspect(path), stop.Token);
            var match = await catalog.ResolveAsync(identity, inspected, stop.Token);
            // The window may have closed or the user may already be searching.
            if (!SheetOpen || sheetPath != path || SearchText.Trim().Length >= 2 || state.Identity != identity)
            {
                return;
            }
            // The resolved game leads the list. If the candidates repeat it, DistinctBy on the
            // next line keeps only this first copy.
            IEnumerable<CatalogGame> suggestions = match.Game is { } one ? [one, .. match.Candidates] : match.Candidates;
            var list = suggestions.Where(c => c.Id != excludeId).DistinctBy(c => c.Id).ToList();
            ShowChoices(list, suggestions: true);
            // A strong title match may begin tracking automatically; weaker matches wait for the user to confirm.
            if (sheetStartsTracking && match.Automatic && SelectedChoice?.Game.Id == match.Game!.Id)
            {
                // Passing a source marks the confirm as automatic: it is dropped if the path was
                // ignored meanwhile, and the source is recorded instead of "you".
                await ConfirmChoiceAsync(match.Source ?? match.Tier);
            }
            if (list.Count == 0)
            {
                SheetMessage = "No suggestions. Search for the game by name.";
            }
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException
            or JsonException or IOException or UnauthorizedAccessException or InvalidOperationException or KeyNotFoundException)
        {
            // The inspection or lookup failed. Local matches, if any, remain available.
            if (SheetOpen)
            {
                SheetMessage = "Couldn't load suggestions. Search for the game by name.";
            }
        }
        finally
        {
            // Runs on the early return too, so the busy state never sticks after a stale result.
            SheetBusy = false;
            Changed(nameof(NoChoices));
            Changed(nameof(CanConfirm));
        }
    }

    /// <summary>
    /// Builds the visible list and wires each item's select command. Every caller goes through
    /// here, so HasChoices, NoChoices and ChoicesHeader always get their change notices.
    /// </summary>
    void ShowChoices(IEnumerable<CatalogGame> games, bool suggestions)
    {
        // At most eight choices are shown.
        var items = games.Take(8).Select(game => new ChoiceItem { Game = game }).ToList();
        foreach (var item in items)
        {
            var captured = item;
            // Selecting clears the flag on every other item, so at most one choice shows as
            // selected at a time.
            item.Select = new RelayCommand(_ =>
            {
                foreach (var other in Choices)
                {
                    other.Selected = other == captured;
                }
                SelectedChoice = captured;
                Changed(nameof(CanConfirm));
            });
        }
        // Replacing the collection drops the previous items and their commands together.
        Choices.Replace(items);
        // Local matches arrive already best first, so picking one is one click and one Enter.
        // Searches default to nothing: typing Exile must not start a game named Path of Exile.
        SelectedChoice = suggestions ? items.FirstOrDefault() : null;
        Changed(nameof(HasChoices));
        Changed(nameof(NoChoices));
        Changed(nameof(ChoicesHeader));
    }

    async Task SearchAsync()
    {
        // Runs after the search delay and reads SearchText again, not a value captured when typing
        // started.
        var query = SearchText.Trim();
        // Queries of fewer than two characters return to the local choices the picker opened with
        // instead of searching, matching the threshold that stops suggestions from overwriting
        // typing.
        if (query.Length < 2)
        {
            ShowChoices(sheetLocalChoices, suggestions: true);
            return;
        }
        // Offline or in a preview, the current list stays as it is and no message is set.
        if (!Connected || preview)
        {
            return;
        }
        SheetBusy = true;
        Changed(nameof(NoChoices));
        try
        {
            var found = await catalog.SearchAsync(state.Identity!, query, stop.Token);
            // A newer search may already have replaced these.
            if (query != SearchText.Trim())
            {
                return;
            }
            ShowChoices(found, suggestions: false);
            // An empty result invites a request, which RequestGameAsync sends using this same
            // search text.
            SheetMessage = found.Count == 0 ? $"Nothing found for “{query}”. You can request it." : "";
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException
            or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            SheetMessage = "Search is unavailable right now. Try again in a moment.";
        }
        finally
        {
            SheetBusy = false;
            Changed(nameof(NoChoices));
            Changed(nameof(CanConfirm));
        }
    }

    async Task ConfirmChoiceAsync(string? automaticSource = null)
    {
        if (SelectedChoice is not { } choice || sheetPath.Length == 0)
        {
            return;
        }
        // Every sheet field is copied before the first await, because closing the sheet or opening
        // it again for another app would overwrite them.
        var path = sheetPath;
        var mapping = sheetMapping;
        var correction = sheetCorrection;
        var recording = SheetRecording;
        var sessionId = sheetSession;
        var identity = state.Identity!;
        var startTracking = sheetStartsTracking && !preview;
        var game = choice.Game;
        // A 412 reply means the game cannot be imported. That return, like the other failure
        // below, leaves the sheet open with its message so the user can request the game.
        if (!game.InCatalog)
        {
            // A search result not yet here is pulled in first, so the id is real and the cover exists.
            SheetBusy = true;
            try
            {
                game = await catalog.ImportAsync(identity, game.Id, stop.Token);
            }
            catch (ApiException error) when (error.Status == 412)
            {
                SheetMessage = "This game can't be added automatically. Request it instead.";
                return;
            }
            catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException
                or JsonException or InvalidOperationException or KeyNotFoundException)
            {
                SheetMessage = "Couldn't add the game right now. Try again in a moment.";
                return;
            }
            finally
            {
                SheetBusy = false;
                Changed(nameof(CanConfirm));
            }
        }
        WindowObservation? running = null;
        // The window search runs only if the sheet, selection and identity are unchanged after the
        // import.
        if (startTracking && SheetOpen && choice == SelectedChoice && identity == state.Identity)
        {
            // A throwaway rule for just this path and game, so the monitor can look for one
            // matching window.
            var draft = new TrackingRule(path, game.Id, game.Name, false, false, "", "", "", null);
            SheetBusy = true;
            Changed(nameof(CanConfirm));
            try
            {
                running = await Task.Run(() =>
                    WindowMonitor.FindRunningGames([draft], [], 1).FirstOrDefault(), stop.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation means the app is shutting down, so the confirm is abandoned without
                // saving.
                return;
            }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
            {
                // Other lookup failures are reported, and the choice is still saved with no
                // running window.
                Report(error);
            }
            finally
            {
                SheetBusy = false;
                Changed(nameof(CanConfirm));
            }
        }
        // Checked again because both the import and the window search await.
        if (disposed || !SheetOpen || choice != SelectedChoice || identity != state.Identity)
        {
            return;
        }
        if (automaticSource is not null && (IsIgnoredRule(RuleFor(path)) || IsKnownIgnoredPath(path)))
        {
            // A reset, correction or ignored session must always win over an in-flight match.
            return;
        }
        // Worked out before CloseSheet, which can reopen settings but does not change the values
        // copied above.
        var shared = !mapping && DetectionPolicy.IsSharedHost(path);
        CloseSheet();
        RepairGameCover(game);
        // A sheet opened for a recorded session moves that session to the chosen game instead of
        // creating a rule or starting tracking.
        if (recording && sessionId is not null)
        {
            ReassignRecording(sessionId, game);
            Save();
            RefreshLists();
            UpdateHero();
            ShowInfo("Game changed", $"This session now counts for {game.Name}.");
            return;
        }
        // A shared host with a running window gets a host choice tied to that process's start
        // time. Every other case gets an ordinary rule, with "you" as the source when the user
        // picked it.
        if (shared && running is not null)
        {
            ApplyHostChoice(path, game, sessionId, running.ProcessStartedAt);
        }
        else
        {
            ApplyChoice(path, game, !mapping && automaticSource is null, sessionId, automaticSource ?? "you", mapping);
        }
        // Mapping only edits the rule, so no session starts and no toast is shown.
        if (mapping)
        {
            return;
        }
        var started = running is not null ? StartPickedSession(running, game.Id) : null;
        // The first matching case wins. For example, a running window whose StartPickedSession
        // returned null while ActiveSessions is at MaxActiveSessions reports that sessions are
        // full. Without a running window, a correction reports "Corrected".
        var msg = started is { Paused: true }
            ? "Tracking is paused. Resume it from the game card."
            : started?.IsCounting == true
                ? "Tracking now."
                : started is not null
                    ? "Switch to the game to start counting."
                    : startTracking && Paused
                    ? "Game saved. Resume tracking to count playtime."
                    : startTracking && QueueFull
                    ? "Game saved. Connect to sync and resume tracking."
                    : started is null && running is not null && ActiveSessions.Count >= MaxActiveSessions
                        ? "Game saved. Active sessions are full."
                    : shared
                        ? "Saved for this sitting."
                        : correction
                            ? "Corrected. Next time it's automatic."
                        : startTracking && running is null
                            ? "Game saved. Open the game to start tracking."
                            : "Saved. Next time it's automatic.";
        ShowToast(true, game.Name, msg, new Cover(game.Name, game.CoverUrl), path);
    }

    void NotAGame()
    {
        if (sheetPath.Length == 0)
        {
            return;
        }
        // Taken before CloseSheet so the message still has the file name.
        var name = Path.GetFileName(sheetPath);
        IgnoreApp(sheetPath);
        CloseSheet();
        ShowInfo($"{name} won't be tracked", "You can change this in Settings.");
    }

    async Task RequestGameAsync()
    {
        // The name is the search text if it has at least two characters. Otherwise it is the
        // unresolved app's title, and if that is missing, the file name without its extension;
        // C:\Games\x\sro_client.exe gives "sro_client".
        var name = SearchText.Trim().Length >= 2
            ? SearchText.Trim()
            : state.Apps.FirstOrDefault(a => a.Path.Equals(sheetPath, StringComparison.OrdinalIgnoreCase))?.Title ?? Path.GetFileNameWithoutExtension(sheetPath);
        // Offline or in a preview the request is dropped silently, with no message.
        if (!Connected || preview)
        {
            return;
        }
        try
        {
            await catalog.RequestAsync(state.Identity!, name, Path.GetFileName(sheetPath), stop.Token);
            SheetMessage = $"Request sent for “{name}”. Your play time stays saved here for 30 days.";
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            SheetMessage = "Couldn't send the request right now. Try again later.";
        }
    }

    /// <summary>
    /// Stopping the search delay keeps a pending debounced search from running against a closed
    /// sheet.
    /// </summary>
    void CloseSheet()
    {
        SheetOpen = false;
        searchDelay.Stop();
        SelectedChoice = null;
        // A picker opened from settings returns there and restores the rules view it left.
        if (returnToSettings)
        {
            returnToSettings = false;
            SettingsOpen = true;
            RestoreRulesManagementAfterPicker();
        }
        repairingIgnoredRule = null;
    }

    void SaveLabel()
    {
        // Editing ends even when there is no current rule to save into.
        EditingLabel = false;
        if (CurrentRule is not { } rule)
        {
            return;
        }
        var label = LabelDraft.Trim();
        // Labels keep at most 60 characters after trimming, and the rule is stored again as a copy
        // with only Label changed.
        if (label.Length > 60)
        {
            label = label[..60];
        }
        AddRule(rule with { Label = label });
        Save();
        UpdateHero();
    }

    async Task TogglePauseAsync()
    {
        // The state is flipped and saved first. A sync follows only when connected, so the durable
        // queue carries it otherwise.
        state.Paused = !state.Paused;
        if (state.Paused)
        {
            // Close counted time before the durable queue, so paused time is never sent later.
            FinishAllSessions(true);
        }
        Save();
        UpdateHero();
        if (Connected)
        {
            await SyncAsync(false);
        }
    }

    /// <summary>
    /// The result never exceeds max characters: "abcdef" with max 4 gives "abc…". When the value is
    /// longer than max, max must be at least 1, or the range throws.
    /// </summary>
    static string Shorten(string value, int max)
        => value.Length <= max ? value : value[..(max - 1)] + "…";

    /// <summary>
    /// Seeds a fake account, history and screen for the named view. It does nothing outside preview
    /// mode, where Save never writes.
    /// </summary>
    public void PreparePreview(string view)
    {
        if (!preview)
        {
            return;
        }
        state.AccountName = "kestrel";
        state.AskedStartup = true;
        state.History.AddRange(
        [
            PreviewSession("h1", "1", "Path of Exile", 13, 0, 0, 48, "Checkpoint suggestion sent to your phone"),
            PreviewSession("h2", "2", "Diablo II", 2, 1, 20, 96, "Checkpoint saved"),
            PreviewSession("h3", "3", "Cyberpunk 2077", 24, 1, 22, 64, "Synced"),
            PreviewSession("h4", "4", "Wizardry 8", 11, 2, 21, 52, "Synced", "Expert party"),
            PreviewSession("h5", "1", "Path of Exile", 13, 3, 19, 141, "Synced"),
            PreviewSession("h6", "5", "RollerCoaster Tycoon 2", 4, 4, 18, 37, "Synced"),
            PreviewSession("h7", "2", "Diablo II", 2, 5, 20, 83, "Synced"),
            PreviewSession("h8", "6", "DOOM", 8, 6, 22, 45, "Synced"),
            PreviewSession("h9", "3", "Cyberpunk 2077", 24, 8, 21, 190, "Synced"),
            PreviewSession("h10", "4", "Wizardry 8", 11, 10, 20, 75, "Synced")
        ]);
        // Adds one rule per distinct history path, built from the first history entry with that
        // path.
        foreach (var name in state.History.Select(h => h.Path).Distinct().ToArray())
        {
            var item = state.History.First(h => h.Path == name);
            state.Rules.Add(new TrackingRule(item.Path, item.GameId, item.GameName, false, false, "", "you", item.CoverUrl, null));
        }
        Changed(nameof(AccountName));
        Changed(nameof(AccountInitial));
        if (view == "pair-error")
        {
            PairError = new ApiException(412, ApiFailure.PairingUnavailable).Message;
            Screen = Screen.Pair;
            return;
        }
        if (view == "verify")
        {
            // The pairing code expires 90,000 ms, or 90 seconds, from now.
            SetCode(PairingCode.Create(), Now() + 90000);
            ScannedBy = "@kestrel";
            ScannedDevice = "Pixel 8";
            VerifyDigits = "482913";
            Screen = Screen.Verify;
            return;
        }
        if (view == "linked")
        {
            Screen = Screen.Linked;
            return;
        }

        // These views share a Home setup with a preview identity and one unresolved app that has
        // two candidates. Only "sheet" and "settings" then add more.
        if (view is "checkpoint" or "editor" or "resume" or "detail" or "recent" or "home"
            or "sheet" or "draft" or "startup" or "welcome" or "settings")
        {
            state.Identity = new DeviceIdentity { Uid = "preview", PrivateKey = "preview" };
            state.Apps.Add(new UnresolvedApp("C:\\Games\\Silkroad\\sro_client.exe", "sro_client.exe", "Silkroad Online",
            [new CatalogGame("4321", "Silkroad Online", 2005, null), new CatalogGame("42", "Knight Online", 2004, null, true)],
                null, Now()));
            lastSyncAt = Now() - 60_000;
            Screen = Screen.Home;
            RefreshLists();
            UpdateHero();
            PreparePopupPreview(view);
            if (view == "sheet")
            {
                OpenGamePicker("C:\\Games\\Silkroad\\sro_client.exe", correction: false);
            }

            if (view == "settings")
            {
                state.Rules.Add(new TrackingRule("C:\\GOG Games\\AoE2\\empires2.exe", "1", "Age of Empires II", false, false, "", "gog", "", null));
                SettingsOpen = true;
            }
            return;
        }
        if (view is "playing" or "playing-multiple")
        {
            state.Identity = new DeviceIdentity { Uid = "preview", PrivateKey = "preview" };
            var active = new WindowObservation("C:\\Games\\2\\2.exe", "Diablo II", 1, 1L, true, true);
            AddRule(new TrackingRule(active.Path, "2", "Diablo II", false, false, "Ladder season", "strong",
                "pack://application:,,,/Assets/Posters/p02.jpg", null));
            state.CanCheckpoint = true;
            lastSyncAt = Now() - 60_000;
            var spentNow = Now() - 4_324_000;
            // The session starts 4,324,000 ms, or 4,324 seconds, ago, and its tracker is backdated
            // to match.
            BeginSession(active, spentNow, clock.Elapsed.TotalSeconds).Tracker.Backdate(4_320);
            if (view == "playing-multiple")
            {
                var others = new[]
                {
                    ("3", "Cyberpunk 2077", "p24.jpg", 969), ("4", "Path of Exile", "p13.jpg", 732),
                    ("5", "RollerCoaster Tycoon 2", "p04.jpg", 321), ("6", "DOOM", "p08.jpg", 188)
                };
                // Four games behind the open one, so every parallel feature is on screen at once.
                TrackGamesInBackground = true;
                foreach (var (id, name, art, spent) in others)
                {
                    var source = new WindowObservation($"C:\\Games\\{id}\\{id}.exe", name, int.Parse(id, CultureInfo.InvariantCulture), 1L, false, false);
                    AddRule(new TrackingRule(source.Path, id, name, false, false, "", "you",
                        $"pack://application:,,,/Assets/Posters/{art}", null));
                    BeginSession(source, spentNow, clock.Elapsed.TotalSeconds).Tracker.Backdate(spent);
                }
                state.Apps.Add(new UnresolvedApp("C:\\Apps\\Lark\\Lark.exe", "Lark.exe", "Lark", [], null, Now()));
                // Synthetic: no UI path starts one of these outside a preview.
                var seeded = new RecordedSession("preview-lark", "", "Lark", spentNow, spentNow + 60_000,
                    60, "Pending", "", "C:\\Apps\\Lark\\Lark.exe", "", "", "");
                state.Unresolved.Add(new UnresolvedSession(seeded, seeded.Path, "Lark.exe", "Lark", false));
            }
            Screen = Screen.Home;
            RefreshLists();
            UpdateHero();
            return;
        }
        // Any other view name falls through to a pairing code that expires in 60 seconds.
        SetCode(PairingCode.Create(), Now() + 60_000);
    }

    /// <summary>
    /// Batched saves set savingBatch so that they write once at the end instead of once per change.
    /// </summary>
    void Save()
    {
        // Interface previews never write: someone's real tracking history must not be their test fixture.
        if (preview || savingBatch)
        {
            return;
        }
        // Session recovery data is written before the main state store.
        SaveSessionRecovery();
        store.Save(state);
        lastSave = Now();
    }

    /// <summary>
    /// Unix time in milliseconds, UTC, and the unit used by every timestamp in this code.
    /// </summary>
    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Delays work by 3 seconds after unlock, and brings the next sync within 5 seconds without
    /// pushing a sooner one later, thanks to Math.Min.
    /// </summary>
    void Unlocked()
    {
        locked = false;
        deferredAt = Now() + 3_000;
        nextSync = Math.Min(nextSync, Now() + 5_000);
    }

    /// <summary>
    /// Locking closes every counted session and saves, so time spent locked is never counted.
    /// </summary>
    void Suspend()
    {
        locked = true;
        FinishAllSessions(true);
        Save();
        UpdateHero();
    }

    /// <summary>
    /// The disposed flag makes a second call do nothing. Timers stop and the token is cancelled
    /// first, so no tick or awaiting step starts new work, and ConfirmChoiceAsync also checks
    /// disposed. Sessions are finished before the final save so their closed time is kept.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        timer.Stop();
        uiTimer.Stop();
        searchDelay.Stop();
        stop.Cancel();
        updates?.Dispose();
        session?.Dispose();
        FinishAllSessions(true);
        Save();
    }
}
