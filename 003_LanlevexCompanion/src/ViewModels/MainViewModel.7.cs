/*
 * Corrects which game recorded sessions belong to, applies server-acknowledged renames from a sync
 * reply, retries catalogue matches for queued apps, and runs the per-run game prompts for shared
 * host apps. It also derives the dashboard's week, today, game-total, recent-list and
 * session-detail values. Every path reads and rewrites the shared `state` lists (Pending, History,
 * Rules, Apps, Unresolved). Host choices are remembered in `hostChoices`, keyed by lower-cased
 * path plus process start time, so a run keeps its game across rule rewrites. Mutating methods
 * usually end with Save, RefreshLists or UpdateHero so the persisted state and the visible lists
 * follow the change.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Services;

namespace Lanlevex.Companion.ViewModels;

/// <summary>Companion application state for the hero, recent activity, catalogue review and options.</summary>
public sealed partial class MainViewModel : Observable, IDisposable
{
    /// <summary>Correct a recording in whichever list it sits. Only an open queue item can be merged via ApplyChoice.</summary>
    void ReassignRecording(string id, CatalogGame game)
    {
        // Both lists are searched: a pending match is rewritten in place without recording a
        // correction, and the history search still runs afterwards.
        var q = state.Pending.FindIndex(s => s.Id == id);
        if (q >= 0) state.Pending[q] = state.Pending[q] with { GameId = game.Id, GameName = game.Name, CoverUrl = game.CoverUrl ?? "" };
        var r = state.History.FindIndex(s => s.Id == id);
        // A history entry changes only when Correctable allows it; its PromptId is reset to empty,
        // and AddCorrection records the new game id against the session id.
        if (r < 0 || !Correctable(state.History[r])) return;
        state.History[r] = state.History[r] with { GameId = game.Id, GameName = game.Name, CoverUrl = game.CoverUrl ?? "", PromptId = "" };
        AddCorrection(id, game.Id);
    }

    /// <summary>Acknowledged renames are applied to stored sessions and matching tracking rules.</summary>
    void ApplyRenames(JsonElement reply)
    {
        // A missing or non-array "renames" property returns early, so UpdateHero is not called in
        // that case.
        if (!reply.TryGetProperty("renames", out var renames) || renames.ValueKind != JsonValueKind.Array) return;
        foreach (var item in renames.EnumerateArray())
        {
            var id = Text(item, "id");
            if (id.Length == 0) continue;
            // The id is acknowledged before gameId and name are checked, so an entry carrying only
            // an id still counts as acknowledged; the Contains check keeps AckRenames free of
            // duplicates.
            if (!state.AckRenames.Contains(id)) state.AckRenames.Add(id); // the reply carried the decision, whatever it contains
            var gameId = Text(item, "gameId"); var name = Text(item, "name");
            // Entries lacking a game id or name stop here, after acknowledgement but before any
            // correction or history change.
            if (gameId.Length == 0 || name.Length == 0) continue;
            state.Corrections.RemoveAll(c => c.Id == id); // decided - the sync reply is the answer now
            var index = state.History.FindIndex(s => s.Id == id);
            if (index >= 0)
            {
                var old = state.History[index];
                // A real game change drops the session from CheckpointSyncKnownSessions and clears
                // PromptId; a rename that keeps the same game id keeps both.
                if (old.GameId != gameId) state.CheckpointSyncKnownSessions.Remove(id);
                state.History[index] = old with { GameId = gameId, GameName = name, CoverUrl = "",
                    PromptId = old.GameId == gameId ? old.PromptId : "" };
                // Only the first rule matching the old path is considered, and it is moved only
                // when it is settled (neither provisional nor blocked), still points at the old
                // game, the game really changed, and the path is not a shared host.
                if (state.Rules.FirstOrDefault(r => r.Matches(old.Path)) is { } rule
                    && rule is { Provisional: false, Blocked: false }
                    && rule.GameId == old.GameId && old.GameId != gameId
                    && !DetectionPolicy.IsSharedHost(old.Path))
                {
                    // The rule is re-added as a user rule for the new game, any live tracker on
                    // that path is switched over, and the rule's details are voted against the old
                    // game and for the new one.
                    AddRule(rule with { GameId = gameId, GameName = name, CoverUrl = "", Source = "you" });
                    SessionFor(old.Path)?.Tracker.Reassign(gameId, name, "");
                    Vote(rule.Details, old.GameId, false);
                    Vote(rule.Details, gameId, true);
                }
            }
        }
        // Runs once after the loop, including when the array is empty.
        UpdateHero();
    }

    /// <summary>
    /// Each call handles at most one app: the first Apps entry flagged for retry that has details
    /// and whose rule is not ignored.
    /// </summary>
    async Task RetryMatchesAsync()
    {
        var item = state.Apps.FirstOrDefault(a => a is { Retry: true, Details: not null } && !IsIgnoredRule(RuleFor(a.Path)));
        // `resolving` stops a second concurrent resolve for the same path, because Add returns
        // false while one is in flight; the finally block releases the path again.
        if (item is null || !resolving.Add(item.Path)) return;
        try
        {
            var result = await catalog.ResolveAsync(state.Identity, item.Details!, stop.Token);
            // The list may have changed during the await, so the item is located again by
            // reference; if it was replaced or removed, the index is -1 and the result is dropped.
            var index = state.Apps.FindIndex(a => ReferenceEquals(a, item));
            if (disposed || !Connected || index < 0 || IsIgnoredRule(RuleFor(item.Path))) return;
            // An automatic result is applied only while a provisional rule still matches.
            // Otherwise the candidates are stored and Retry is cleared, so the app is not picked
            // again.
            if (result.Automatic && state.Rules.Any(r => r.Matches(item.Path) && r.Provisional))
            {
                ApplyChoice(item.Path, result.Game, false, null, result.Source ?? result.Tier);
                ShowToast(true, result.Game.Name, SourceText(result.Source), new(result.Game.Name, result.Game.CoverUrl), item.Path);
            }
            else state.Apps[index] = item with { Candidates = result.Candidates, Retry = false };
            // If any listed exception is thrown before this point, the entry keeps Retry true, so
            // a later call tries it again.
            Save();
            RefreshLists();
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or OperationCanceledException
            or JsonException or InvalidOperationException or KeyNotFoundException or IOException) { }
        finally { resolving.Remove(item.Path); }
    }

    /// <summary>
    /// Applies only to shared hosts, where one executable can run different games, so each process
    /// run (identified by ProcessStartedAt) needs its own game choice.
    /// </summary>
    void RefreshHost(WindowObservation observed)
    {
        if (!DetectionPolicy.IsSharedHost(observed.Path)) return;
        var index = state.Rules.FindIndex(r => r.Matches(observed.Path) && r is { Provisional: false, Blocked: false });
        var start = observed.ProcessStartedAt;
        // With no settled rule, a choice remembered for this exact run is restored, but only while
        // some non-blocked rule matches the path.
        if (index < 0)
        {
            if (hostChoices.TryGetValue((observed.Path.ToLowerInvariant(), start), out var stored)
                && state.Rules.Any(r => r.Matches(observed.Path) && !r.Blocked))
                SetHostRule(observed.Path, stored, start);
            return;
        }
        var rule = state.Rules[index];
        // A manual rule that is not per-session is left untouched.
        if (rule is { Source: "manual", PerSession: false }) return;

        // The rule already belongs to this run, so nothing changes.
        if (rule.PerSession && rule.ChosenFor == start) return;
        // ChosenFor 0 with a game means a choice not tied to any run, so the new run takes it over
        // instead of prompting; an empty game is an unanswered prompt, not a choice.
        if (rule.ChosenFor == 0 && rule.GameId.Length > 0)
        {
            // Attach this run to the user's existing choice.
            SetHostRule(observed.Path, new(rule.GameId, rule.GameName, null, rule.CoverUrl, true), start);
            return;
        }
        // A choice the user made earlier for this same run is restored from the cache instead of
        // asking again.
        if (hostChoices.TryGetValue((observed.Path.ToLowerInvariant(), start), out var chosen))
        {
            SetHostRule(observed.Path, chosen, start);
            return;
        }

        // Otherwise the rule is turned into an open per-session prompt, titled from the details or
        // the file name, and an attention entry is queued.
        var title = rule.Details?.BestTitle ?? Path.GetFileNameWithoutExtension(observed.Path);
        // Start a new per-session prompt with the game cleared.
        state.Rules[index] = rule with { GameId = "", GameName = title, CoverUrl = "", Source = "", PerSession = true, ChosenFor = 0 };
        AskForHostGame(observed.Path);
        RefreshLists();
    }

    void SetHostRule(string path, CatalogGame game, long start)
    {
        // The new rule keeps TrackInBackground, Label and Details from whichever rule matched the
        // path before, and is marked as coming from the user.
        var old = state.Rules.FirstOrDefault(r => r.Matches(path));
        AddRule(new(path, game.Id, game.Name, false, old?.TrackInBackground == true, old?.Label ?? "", "you",
            game.CoverUrl ?? "", old?.Details, true, start, ""));
        // Start 0 marks a choice not tied to any run, so it is not cached; RefreshHost later
        // attaches the next run to it.
        if (start == 0) return;
        // The cache is emptied wholesale once it holds more than 50 entries, so it never exceeds
        // 51 after this add.
        if (hostChoices.Count > 50) hostChoices.Clear();
        hostChoices[(path.ToLowerInvariant(), start)] = game;
    }

    void AskForHostGame(string path)
    {
        var rule = RuleFor(path);
        if (IsIgnoredRule(rule)) return;
        var exe = Path.GetFileName(path);
        // Any earlier entry for the path is replaced; the list is capped at 100 by dropping the
        // entry at index 0 before adding.
        state.Apps.RemoveAll(a => SamePath(a.Path, path));
        if (state.Apps.Count >= 100) state.Apps.RemoveAt(0);
        var details = rule?.Details;
        state.Apps.Add(new(path, exe, details?.BestTitle ?? Path.GetFileNameWithoutExtension(exe),
            HostCandidates(path), details, Now(), false));
        // The toast appears only when no session is active, so it does not interrupt play.
        if (!HasActiveSessions)
            ShowToast(false, details?.BestTitle ?? exe, "Which game are you playing in it? Your time is kept.", new(exe, null), path);
    }

    /// <summary>Games this user pointed a shared app at before, most recent first.</summary>
    List<CatalogGame> HostCandidates(string path) =>
        state.Pending.Concat(state.History).Where(s => s.GameId.Length > 0 && SamePath(s.Path, path))
            .OrderByDescending(s => s.EndedAt).GroupBy(s => s.GameId).Select(g => g.First()).Take(5)
            .Select(s => new CatalogGame(s.GameId, s.GameName, null, s.CoverUrl, true)).ToList();

    /// <summary>
    /// Cases are tried in order: the live run (any run when sessionId is null, otherwise the
    /// matching one), an explicit run start, a closed unresolved run, a recorded session, and
    /// finally a choice with no run (start 0).
    /// </summary>
    void ApplyHostChoice(string path, CatalogGame game, string sessionId, long? chosenRun = null)
    {
        var session = SessionFor(path);
        var current = session?.Tracker.Current;
        // A null sessionId matches whatever run is currently tracked.
        if (current != null && (sessionId == null || sessionId == current.Id))
        {
            session!.Tracker.Reassign(game.Id, game.Name, game.CoverUrl ?? "");
            SetHostRule(path, game, session.Process.StartedAt);
        }
        else if (chosenRun is { } run)
        {
            // The same host can have several concurrent runs; keep this choice with its own run.
            SetHostRule(path, game, run);
        }
        else if (state.Unresolved.LastOrDefault(u => SamePath(u.Path, path) && (sessionId == null || u.Session.Id == sessionId)) is { } waiting)
        {
            // A closed run waiting for a game is queued with the chosen one.
            if (Enqueue(waiting.Session with { GameId = game.Id, GameName = game.Name, CoverUrl = game.CoverUrl ?? "" }))
                state.Unresolved.Remove(waiting);
        }
        else if (sessionId is not null) ReassignRecording(sessionId, game);
        else
        {
            SetHostRule(path, game, 0);
        }
        // The prompt is dropped only if nothing on the path still needs a game.
        ForgetHostQuestion(path);
        Save(); RefreshLists(); UpdateHero();
    }

    /// <summary>Keep the prompt while there is unsaved or still-counting time to resolve; drop it otherwise.</summary>
    void ForgetHostQuestion(string path)
    {
        // `GameId.Length is not 0` is also true when there is no session or no current run, so the
        // Apps entry survives only while unresolved runs remain or the live run still has an empty
        // game.
        if (!state.Unresolved.Any(u => SamePath(u.Path, path)) && SessionFor(path)?.Tracker.Current?.GameId.Length is not 0)
            state.Apps.RemoveAll(a => SamePath(a.Path, path));
    }

    /// <summary>Cards asking which game an unresolved app is running.</summary>
    IEnumerable<AttentionItem> AttentionFor(UnresolvedApp item)
    {
        if (IsIgnoredRule(RuleFor(item.Path))) yield break;
        // When a proposal already covers the same path, no card is produced here.
        if (proposals.Values.Any(p => SamePath(p.Path, item.Path))) yield break; // that window has its own card
        var waiting = state.Unresolved.Where(u => SamePath(u.Path, item.Path)).ToList();
        var session = SessionFor(item.Path);
        var current = session?.Tracker.Current;
        // Without a live session or waiting runs, there is nothing to ask about.
        if (session is null && waiting.Count == 0) yield break;

        if (DetectionPolicy.IsSharedHost(item.Path))
        {
            // A host produces one card per undecided run: the live run if it has no game, plus the
            // last three waiting runs in reverse list order.
            if (current is { GameId.Length: 0 })
                yield return HostItem(item, current.Id, "Playing now · choose the game for this sitting");
            foreach (var w in waiting.AsEnumerable().Reverse().Take(3))
                yield return HostItem(item, w.Session.Id, $"{Format.Day(w.Session.EndedAt)} · {Format.Duration(w.Session.ActiveSeconds)} · kept until you choose");
            yield break;
        }

        // Kept time adds every waiting run to the live run; for example, 300 s and 200 s waiting
        // plus 100 s live gives 600 s, which is then compared with MinimumSeconds.
        var kept = waiting.Sum(u => u.Session.ActiveSeconds) + (current?.ActiveSeconds ?? 0);
        yield return new AttentionItem { Path = item.Path, Exe = item.Exe,
            Title = $"{item.Exe} needs a game",
            Detail = kept >= MinimumSeconds
                ? $"Played {Format.Duration(kept)} · kept safely until you choose"
                : "Choose once — next time it's automatic",
            Choose = new RelayCommand(_ => OpenGamePicker(item.Path, false)),
            Ignore = new RelayCommand(_ => IgnoreApp(item.Path)) };
    }

    AttentionItem HostItem(UnresolvedApp item, string sessionId, string detail) => new()
    {
        Path = item.Path, Exe = item.Exe, Title = $"Which game in {item.Exe}?", Detail = detail,
        Choose = new RelayCommand(_ => OpenGamePicker(item.Path, false, sessionId)),
        Ignore = new RelayCommand(_ => IgnoreApp(item.Path)),
    };

    /// <summary>
    /// These properties read `week`, which RefreshWeek rebuilds.
    /// </summary>
    public bool HasWeek => week.Seconds >= MinimumSeconds;
    public string WeekTotal => Format.Duration(week.Seconds);
    public string WeekSessions => week.Sessions == 1 ? "1 session" : $"{week.Sessions} sessions";
    public string WeekComparison => week.Comparison;
    public bool HasWeekComparison => WeekComparison.Length > 0;

    void RefreshWeek()
    {
        week = WeekSummary.From(state.Pending.Concat(state.History), DateTimeOffset.Now);
        // A day below the minimum is drawn 4 high; otherwise its height is 84 times its share, at
        // least 8. A share of 0.5 gives 42, and a share of 0.05 gives 4.2, raised to 8.
        WeekDays.Replace(week.Days.Select(d => new DayItem
        {
            Letter = WeekSummary.Letter(d.Date), Hint = WeekSummary.Describe(d), Today = d.Today,
            Empty = d.Seconds < MinimumSeconds,
            Height = d.Seconds < MinimumSeconds ? 4 : Math.Max(8, 84 * d.Share),
        }));
        WeekGames.Replace(week.Games.Select(g => new WeekItem
        {
            Cover = new(g.Name, g.CoverUrl), Title = g.Name, Time = Format.Duration(g.Seconds), Share = g.Share,
        }));
        // These properties are computed from `week`, so change notifications are raised by name
        // here.
        foreach (var name in new[] { "HasWeek", "WeekTotal", "WeekSessions", "WeekComparison", "HasWeekComparison" }) Changed(name);
    }

    /// <summary>
    /// Uses the local hour: 3 gives "Still up?", 12 "Good afternoon", and 18 "Good evening".
    /// </summary>
    public string Greeting => DateTime.Now.Hour switch
    {
        < 5 => "Still up?",
        < 12 => "Good morning",
        < 18 => "Good afternoon",
        _ => "Good evening",
    };

    public string AmbientUrl
    {
        get
        {
            // Priority runs: live cover, none while paused, the last saved session, then the first
            // history entry whose cover yields an image URL.
            if (HeroPlaying) return CurrentCover.ImageUrl;
            if (HeroPaused) return null;
            if (HeroSaved && lastSaved is not null) return new Cover(lastSaved.GameName, lastSaved.CoverUrl).ImageUrl;
            return state.History.Select(s => new Cover(s.GameName, s.CoverUrl).ImageUrl).FirstOrDefault(u => u != null);
        }
    }

    int TodaySeconds
    {
        get
        {
            // Local midnight is converted to Unix milliseconds. Sessions ending after it count
            // unless their status starts with "Overlapping", and each active session's current
            // segment is added on top.
            var today = new DateTimeOffset(DateTime.Now.Date).ToUnixTimeMilliseconds();
            return state.Pending.Concat(state.History)
                    .Where(s => s.EndedAt >= today && !s.Status.StartsWith("Overlapping", StringComparison.Ordinal))
                    .Sum(s => s.ActiveSeconds)
                + ActiveSessions.Sum(item => (int)CurrentSegmentSeconds(item));
        }
    }

    public string TodayText => Format.Short(TodaySeconds);

    public string GameTotalText
    {
        get
        {
            var rule = CurrentRule;
            // With no game on the current rule, only the live display time is shown.
            if (rule?.GameId is not { Length: > 0 }) return Format.Short((int)DisplaySeconds);
            // The total is all recorded non-overlapping time for the game plus the live segment.
            return Format.Short(state.Pending.Concat(state.History)
                .Where(s => s.GameId == rule.GameId && !s.Status.StartsWith("Overlapping", StringComparison.Ordinal))
                .Sum(s => s.ActiveSeconds) + (int)DisplaySegmentSeconds);
        }
    }

    void RefreshRecent()
    {
        var items = new List<RecentItem>();
        var previous = "";
        // The list shows 6 entries, or 80 when the full recent list is requested.
        foreach (var s in state.History.Take(showAllRecent ? 80 : 6))
        {
            var day = Format.Day(s.EndedAt);
            items.Add(new RecentItem(s.Status)
            {
                Cover = new(s.GameName, s.CoverUrl), Title = s.GameName,
                Subtitle = $"{Time(s.StartedAt)} – {Time(s.EndedAt)} · {s.Duration}",
                Tag = s.Label, Header = day == previous ? "" : day,
                Open = new RelayCommand(_ => OpenDetail(s.Id)),
            });
            previous = day;
        }
        Recent.Replace(items);
    }

    /// <summary>
    /// Converts UTC milliseconds to local time and formats it with the current culture's short time
    /// pattern ("t").
    /// </summary>
    static string Time(long utcMs) =>
        DateTimeOffset.FromUnixTimeMilliseconds(utcMs).ToLocalTime().ToString("t", CultureInfo.CurrentCulture);

    public SessionDetail Detail
    {
        get => detail;
        // Set returns true only on an actual change, so the saved checkpoint view resets only when
        // a different detail is assigned.
        private set { if (Set(ref detail, value, nameof(Detail))) ResetSavedCheckpointView(); }
    }

    public bool DetailOpen
    {
        get => detailOpen;
        // The saved checkpoint view resets only when the panel closes, not when it opens.
        private set { if (Set(ref detailOpen, value, nameof(DetailOpen)) && !value) ResetSavedCheckpointView(); }
    }

    void OpenDetail(string id)
    {
        // History is searched before Pending, so a history entry wins if the id appears in both.
        var recorded = state.History.FirstOrDefault(s => s.Id == id) ?? state.Pending.FirstOrDefault(s => s.Id == id);
        if (recorded is null) return;
        var saved = CheckpointSaved(recorded);
        // Writing needs checkpoint access, a correctable session, no saved checkpoint yet, and an
        // end within the last 7 days (604,800,000 ms); correcting uses the KeepMs window instead.
        Detail = new SessionDetail
        {
            Id = recorded.Id, Path = recorded.Path, Cover = new(recorded.GameName, recorded.CoverUrl), Title = recorded.GameName,
            When = $"{Format.Day(recorded.EndedAt)}, {Time(recorded.StartedAt)} – {Time(recorded.EndedAt)}",
            Duration = recorded.Duration, Status = recorded.Status, CheckpointId = recorded.CheckpointId, Label = recorded.Label,
            CanWrite = CanWriteCheckpoints && Correctable(recorded) && !saved && recorded.EndedAt > Now() - 7L * 24 * 3600 * 1000,
            MayViewSavedCheckpoint = CanWriteCheckpoints,
            CanCorrect = Correctable(recorded) && recorded.EndedAt > Now() - KeepMs,
        };
        DetailOpen = true;
    }

    void DetailWrite()
    {
        // The panel closes first; Detail still holds the session, so the following checks read it.
        DetailOpen = false;
        var d = Detail;
        if (d is not { CanWrite: true }) return;
        var recorded = state.History.FirstOrDefault(s => s.Id == d.Id) ?? state.Pending.FirstOrDefault(s => s.Id == d.Id);
        // Nothing happens if the session has since left both lists.
        if (recorded is not null) OpenCheckpoint(recorded, true);
    }

    void DetailCorrect()
    {
        DetailOpen = false;
        var d = Detail;
        if (d is null || !d.CanCorrect) return;
        // The picker opens in correction mode for this session, and the sheet is then labelled
        // with the session's title and time as a recording correction.
        OpenGamePicker(d.Path, true, d.Id);
        SheetRecording = true;
        SheetExe = d.Title;
        SheetHint = d.When;
        SheetTitle = "Which game was this?";
    }

    public bool HasShelf => Shelf.Count > 0;
}
