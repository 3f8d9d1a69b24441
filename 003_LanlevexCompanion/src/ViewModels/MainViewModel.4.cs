/*
 * Turns newly seen executables into tracked games and keeps the rules, ignores, session queues and
 * account state that follow from that. ResolveAsync inspects the file off the UI thread, skips
 * ignored apps, asks the catalog, then records a rule and either shows a recognized toast or files
 * a prompt in state.Apps. ApplyChoice and IgnoreApp rewrite rules from user answers, while
 * Finished, Enqueue and QueueNamed move finished recordings into Pending or Unresolved. Work that
 * awaits captures the current identity and re-checks it with Owns, so a disconnect during a call
 * stops it. Mutations usually end with Save, RefreshLists and UpdateHero.
 */
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json;
using System.Windows;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Services;

namespace Lanlevex.Companion.ViewModels;

public sealed partial class MainViewModel : Observable, IDisposable
{
    /// <summary>
    /// Both tests are needed: Disconnected with keepRecordings keeps the same identity object but
    /// blanks its Uid, so only the Uid comparison catches that; a full disconnect nulls Identity,
    /// which the reference test catches.
    /// </summary>
    private bool Owns(DeviceIdentity? owner, string? ownerUid) =>
        !disposed && ReferenceEquals(owner, state.Identity) && state.Identity?.Uid == ownerUid;

    // Inspection, network calls and saving all happen away from the monitor. Every await is followed by the
    // ownership check below, so a process which closed during a call cannot overwrite a replacement.
    private async Task ResolveAsync(WindowObservation observed, double alreadyPlayed)
    {
        string path = observed.Path;
        // resolving.Add returns false when this path is already being resolved, so a second
        // detection during the first is dropped; the finally block removes the path again on every
        // exit.
        if (IsKnownIgnoredPath(path) || !resolving.Add(path)) return;
        // Owner and Uid are captured before the first await so every later Owns call compares
        // against the account that started this resolution.
        DeviceIdentity? owner = state.Identity;
        string? ownerUid = owner?.Uid;
        try
        {
            // A cancelled stop token surfaces as an OperationCanceledException and ends in the
            // silent catch at the bottom.
            ExeDetails details = await Task.Run(() => ExeInspector.Inspect(path), stop.Token);
            if (!Owns(owner, ownerUid)) return;
            string appIdentity = AppIdentity.From(details);
            // The ignore test runs once before the catalog call and again after it, because the
            // user may ignore this app while the network request is outstanding.
            if (await IsIgnoredDetectionAsync(path, details.Exe, appIdentity)) return;
            if (!Owns(owner, ownerUid)) return;
            // For a shared host the rule has an empty game id and the user is asked instead of the
            // catalog; no network lookup happens on this branch.
            if (DetectionPolicy.IsSharedHost(path))
            {
                // Interpreter/runtime hosts cover every game launched on the PC. One answer establishes
                // the remembered context; subsequent exact-path launches use it without re-asking.
                AddRule(new(path, "", details.BestTitle, false, false, "", "", "", details, true));
                AskForHostGame(path);
                // The seed holds the observed run, path and time already played, and is only set
                // when nothing else is being tracked.
                if (!HasActiveSessions) seed = (ProcessRun.Of(observed), path, alreadyPlayed);
                Save();
                RefreshLists();
                UpdateHero();
                return;
            }
            bool offline = false;
            MatchResult result;
            // Listed network, parse and lookup failures become an "unknown" result with no game
            // and no candidates, flagged offline so the prompt can say so; other exception types
            // are not caught here.
            try { result = await catalog.ResolveAsync(owner!, details, stop.Token); }
            catch (Exception exception) when (exception is ApiException or HttpRequestException
                or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException)
            { result = new("unknown", null, null, new()); offline = true; }
            if (!Owns(owner, ownerUid)) return;
            if (await IsIgnoredDetectionAsync(path, details.Exe, appIdentity)) return;
            if (!Owns(owner, ownerUid)) return;
            if (!HasActiveSessions)
                seed = (ProcessRun.Of(observed), path, alreadyPlayed);
            // Automatic results carry a game; the rule records the result source, or the tier when
            // the source is null.
            if (result.Automatic)
            {
                var game = result.Game!;
                AddRule(new(path, game.Id, game.Name, false, false, "", result.Source ?? result.Tier,
                    CoverUrl: game.CoverUrl ?? "", Details: details));
                nextRunningGamesScan = 0; // start running-game automation from the recognized game too
                if (!HasActiveSessions) ShowToast(true, game.Name, SourceText(result.Source),
                    new(game.Name, game.CoverUrl), path);
            }
            else
            {
                // Unrecognized apps still get a rule with no game, plus a prompt entry listing any
                // candidates.
                string title = details.BestTitle;
                AddRule(new(path, "", title, Details: details));
                // Any older prompt for the same path is removed first, so each path has at most
                // one entry.
                state.Apps.RemoveAll(app => app.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
                state.Apps.Add(new(path, details.Exe, title, result.Candidates, details, Now(), offline));
                // Entries are appended, so index 0 is the oldest; adding the 101st entry drops it
                // and the list stays at 100.
                if (state.Apps.Count > 100) state.Apps.RemoveAt(0);
                if (!HasActiveSessions)
                    ShowToast(false, title, result.Candidates.Count > 0
                        ? "Which game is this? Choose once — your time is kept."
                        : $"We couldn't identify {details.Exe}. Your time is kept.", new(title), path);
            }
            Save();
            RefreshLists();
            UpdateHero();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or OperationCanceledException)
        { }
        finally
        {
            // These run on every exit, including the early ignored and ownership returns, so the
            // path can be resolved again later.
            resolving.Remove(path);
            focus.Remove(path);
        }
    }

    /// <summary>
    /// Null or any unlisted source falls through to the generic name-and-publisher text.
    /// </summary>
    private static string SourceText(string? source) => source switch
    {
        "gog" => "Exact match from the GOG install",
        "steam" => "Exact match from the Steam install",
        "verified" or "community" => "Recognized by the Lanlevex community",
        _ => "Matched by name and publisher",
    };

    /// <summary>
    /// Any rule matching the path is removed before the size check, so replacing an existing rule
    /// never evicts another one.
    /// </summary>
    private void AddRule(TrackingRule rule)
    {
        state.Rules.RemoveAll(r => r.Matches(rule.Path));
        // At 500 rules the oldest rule is dropped along with its pending identity read and retry
        // time, keeping those caches in step with the list.
        if (state.Rules.Count >= 500)
        {
            ignoredIdentityReads.Remove(state.Rules[0].Path);
            ignoredIdentityRetryAt.Remove(state.Rules[0].Path);
            state.Rules.RemoveAt(0);
        }
        state.Rules.Add(rule);
    }

    /// <summary>
    /// Applies a user's game choice to a path: reassigns or ends the live session, rewrites the
    /// rule, re-points queued recordings and sends votes.
    /// </summary>
    private void ApplyChoice(string path, CatalogGame game, bool vote = true,
        string? sessionId = null, string source = "you", bool futureOnly = false)
    {
        // Host recognition is exact-launch only. A different batch/module/main script marks a new
        // unknown host rather than borrowing the previously chosen game for that other program.
        if (!futureOnly && DetectionPolicy.IsSharedHost(path))
        {
            ApplyHostChoice(path, game, sessionId);
            return;
        }
        // Details come from the existing rule or, failing that, from the pending prompt for the
        // path; both can be null.
        var rule = state.Rules.FirstOrDefault(r => r.Matches(path));
        var details = rule?.Details ?? state.Apps.FirstOrDefault(a => a.Path.Equals(path, StringComparison.OrdinalIgnoreCase))?.Details;
        var active = SessionFor(path);
        // A future-only change that contradicts a confirmed rule ends the live session without
        // keeping its time; otherwise the live session is moved to the new game.
        if (futureOnly && active != null && rule != null && !rule.Provisional && rule.GameId != game.Id)
            EndSession(active, skipRelaunch: true, keepTime: false);
        else active?.Tracker.Reassign(game.Id, game.Name, game.CoverUrl ?? "");
        // A current executable is readable even when an older release's stale probe already failed.
        ignoredIdentityReads.Remove(path);
        ignoredIdentityRetryAt.Remove(path);
        // Background tracking and the label carry over from the old rule; future-only choices are
        // recorded with source "manual".
        AddRule(new(path, game.Id, game.Name, false, rule?.TrackInBackground ?? false, rule?.Label ?? "",
            futureOnly ? "manual" : source, game.CoverUrl ?? "", details));
        // Runs after AddRule so unresolved recordings for this path can now be queued under the
        // new game.
        QueueNamed();
        // rule still refers to the rule captured before AddRule, so this compares the old
        // confirmed game with the new choice.
        if (!futureOnly && rule is { Provisional: false, Blocked: false } && rule.GameId != game.Id)
        {
            CorrectHistory(path, rule, game);
            // Re-point any unsynced recording for this exe at the corrected game. Unresolved sessions are
            // retried by QueueNamed once the rule above is saved; pending ones must be corrected here.
            for (int i = 0; i < state.Pending.Count; i++)
                if (state.Pending[i].Path.Equals(path, StringComparison.OrdinalIgnoreCase) &&
                    state.Pending[i].GameId == rule.GameId)
                    state.Pending[i] = state.Pending[i] with { GameId = game.Id, GameName = game.Name, CoverUrl = game.CoverUrl ?? "" };
            // The old game receives a negative vote here and the new game a confirming vote below.
            if (vote) Vote(details, rule.GameId, false);
        }
        // The answered path no longer needs a prompt.
        state.Apps.RemoveAll(a => a.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (vote) Vote(details, game.Id, true);
        Save();
        RefreshLists();
        RefreshRules();
        UpdateHero();
    }

    // Votes are best-effort and never delay tracking. The server ignores overwriting stronger manual names.
    private void Vote(ExeDetails? details, string gameId, bool confirm)
    {
        // Nothing is sent in preview, without details, when the user opted out or while
        // disconnected.
        if (preview || details == null || !state.HelpImproveMatching || !Connected) return;
        // The identity is read before the background task starts, so a later disconnect cannot
        // change which identity the task uses.
        var identity = state.Identity!;
        _ = Task.Run(async () =>
        {
            try { await catalog.VoteAsync(identity, details, gameId, confirm, stop.Token); }
            catch (Exception exception) when (exception is ApiException or HttpRequestException or TaskCanceledException or JsonException) { }
        });
    }

    /// <summary>
    /// Blocks a path: stops its session, turns its rule into a blocked rule, dismisses its
    /// unresolved recordings and schedules a sync.
    /// </summary>
    private void IgnoreApp(string path, string? verifiedIdentity = null)
    {
        var active = SessionFor(path);
        if (active != null)
        {
            // The session record is taken before EndSession, which is told not to keep time; a
            // named record that reached the minimum is queued directly instead.
            var removed = active.Tracker.Finish();
            EndSession(active, skipRelaunch: false, keepTime: false);
            if (removed is { GameId.Length: > 0 } && removed.ActiveSeconds >= MinimumSeconds)
                Enqueue(removed);
        }
        var oldRule = RuleFor(path);
        var details = oldRule?.Details ?? state.Apps.FirstOrDefault(app => SamePath(app.Path, path))?.Details;
        // Identity priority: the caller's verified value, then the old rule's stored identity,
        // then one computed from details, which may be empty.
        string identity = verifiedIdentity ?? (oldRule?.ApplicationIdentity is { Length: > 0 } known
            ? known : AppIdentity.From(details));
        // The blocked rule has no game id or name; AddRule replaces whatever rule matched this
        // path.
        var rule = new TrackingRule(path, "", "", Blocked: true,
            Identity: identity);
        // A previous read or retry delay for this path is dropped so the new rule starts fresh.
        ignoredIdentityReads.Remove(path);
        ignoredIdentityRetryAt.Remove(path);
        AddRule(rule);
        RemoveIgnoredPrompts();
        // ToArray takes a snapshot because items are removed from Unresolved inside the loop.
        foreach (var item in state.Unresolved.Where(u => SamePath(u.Path, path)).ToArray())
        {
            state.Unresolved.Remove(item);
            if (!state.Dismiss.Contains(item.Session.Id)) state.Dismiss.Add(item.Session.Id);
        }
        // Return the tray count to zero immediately while the server cleanup proceeds quietly.
        if (state.Dismiss.Count > 0) nextSync = Math.Min(nextSync, Now() + 1000);
        // The path's prompt is removed as well.
        state.Apps.RemoveAll(a => a.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        Save();
        RefreshLists();
        RefreshRules();
        UpdateHero();
        // An empty identity means the blocked rule matches by path only, so the signer identity is
        // read in the background.
        if (identity.Length == 0 && !preview) _ = IdentifyIgnoredRuleAsync(rule);
    }

    /// <summary>
    /// An empty identity never counts as ignored.
    /// </summary>
    private bool IsIgnoredIdentity(string identity) => identity.Length > 0 &&
        state.Rules.Any(rule => rule.BlocksIdentity(identity));

    /// <summary>
    /// Blocked rules always count; provisional rules count only when their identity is blocked
    /// elsewhere.
    /// </summary>
    private bool IsIgnoredRule(TrackingRule? rule) => rule is { Blocked: true } ||
        (rule is { Provisional: true } && IsIgnoredIdentity(rule.ApplicationIdentity));

    /// <summary>
    /// Uses only the cached identity for the path, so no disk read happens on this check.
    /// </summary>
    private bool IsKnownIgnoredPath(string path) => ignoredPathIdentities.TryGetValue(path, out string? identity)
        && IsIgnoredIdentity(identity);

    private void RemoveIgnoredPrompts()
    {
        // Keys are collected first because the dictionary cannot be changed while it is being
        // enumerated.
        foreach (var run in proposals.Where(pair => IsIgnoredRule(RuleFor(pair.Value.Path))).Select(pair => pair.Key).ToArray())
            proposals.Remove(run);
        if (ToastVisible && IsIgnoredRule(RuleFor(toastPath))) ToastVisible = false;
    }

    /// <summary>
    /// Returns true only when the app's identity is blocked by a rule and the owner is unchanged; a
    /// hit is cached by path so IsKnownIgnoredPath can skip later launches early.
    /// </summary>
    private async Task<bool> IsIgnoredDetectionAsync(string path, string fileName, string identity)
    {
        DeviceIdentity? owner = state.Identity;
        string? ownerUid = owner?.Uid;
        // Without an identity nothing can be matched, so the app is treated as not ignored.
        if (identity.Length == 0) return false;
        if (!IsIgnoredIdentity(identity))
            // Imported/unmigrated commands can present another spelling of the same signed app. Resolve
            // missing metadata in the bounded background worker; the foreground launch never reads the
            // disk except for cheap name/pointer checks.
            foreach (var rule in state.Rules
                         .Where(candidate => candidate.Blocked && candidate.ApplicationIdentity.Length == 0)
                         .ToArray())
            {
                if (!Owns(owner, ownerUid)) return false;
                await IdentifyIgnoredRuleAsync(rule, owner, ownerUid);
                if (!Owns(owner, ownerUid)) return false;
                // Identity-less blocked rules are resolved one at a time and the loop stops as
                // soon as one of them turns out to block this identity.
                if (IsIgnoredIdentity(identity)) break;
            }
        if (!Owns(owner, ownerUid) || !IsIgnoredIdentity(identity)) return false;
        // The cache stays at 128 entries by removing one key before inserting a new path.
        if (ignoredPathIdentities.Count >= 128)
            ignoredPathIdentities.Remove(ignoredPathIdentities.Keys.First());
        ignoredPathIdentities[path] = identity;
        return true;
    }

    /// <summary>
    /// Reads the signer identity for an identity-less blocked rule and stores it in the rule,
    /// sharing one read per path and spacing retries after failures.
    /// </summary>
    private async Task IdentifyIgnoredRuleAsync(TrackingRule rule,
        DeviceIdentity? owner = null, string? ownerUid = null)
    {
        // Callers without a captured owner get the current identity at call time.
        owner ??= state.Identity;
        ownerUid ??= owner?.Uid;
        if (!Owns(owner, ownerUid)) return;
        // During the retry delay nothing is read; the rule keeps blocking by path.
        if (ignoredIdentityRetryAt.TryGetValue(rule.Path, out var retryAt) && Now() < retryAt) return;
        // Many imported legacy ignores can share one executable. Reuse the same background
        // metadata read, and a fresh mismatch answer must not be mistaken for the original read failing.
        if (!ignoredIdentityReads.TryGetValue(rule.Path, out var inspection))
        {
            inspection = Task.Run(() => ExeInspector.Inspect(rule.Path), stop.Token);
            ignoredIdentityReads[rule.Path] = inspection;
        }
        ExeDetails details;
        try { details = await inspection; }
        // This retries only metadata-read failures. It never blanket-catches background bugs.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or OperationCanceledException)
        {
            // A temporary read race must not bypass an existing user correction. Keep the existing
            // identity-less manual rule and retry in a few seconds rather than forgetting it.
            if (Owns(owner, ownerUid) && ignoredIdentityReads.TryGetValue(rule.Path, out var active)
                && ReferenceEquals(active, inspection))
            {
                ignoredIdentityReads.Remove(rule.Path);
                ignoredIdentityRetryAt[rule.Path] = Now() + LegacyIdentityRetryMs;
            }
            return;
        }
        // If the cached read was removed or replaced while awaiting, for example by ApplyChoice or
        // IgnoreApp, this result is stale and is dropped.
        if (!Owns(owner, ownerUid) || !ignoredIdentityReads.TryGetValue(rule.Path, out var current)
            || !ReferenceEquals(current, inspection)) return;
        string readIdentity = AppIdentity.From(details);
        // An empty identity is treated like a read failure: retry later rather than writing an
        // empty identity.
        if (readIdentity.Length == 0)
        {
            ignoredIdentityReads.Remove(rule.Path);
            ignoredIdentityRetryAt[rule.Path] = Now() + LegacyIdentityRetryMs;
            return; // no trustworthy signer identity exists; do not convert it to path-only blocking
        }
        // Atomic check-then-update: a new ignore for this path at any point during the read
        // must win.
        int index = state.Rules.FindIndex(r => r.Path.Equals(rule.Path, StringComparison.OrdinalIgnoreCase)
            && r.Blocked);
        // If no blocked rule exists for the path any more, the ignore was removed during the read
        // and nothing is written.
        if (index < 0) return;
        // A new identity can make other prompts ignored, so RemoveIgnoredPrompts runs before
        // saving.
        state.Rules[index] = rule with { Identity = readIdentity };
        ignoredIdentityReads.Remove(rule.Path);
        ignoredIdentityRetryAt.Remove(rule.Path);
        RemoveIgnoredPrompts();
        Save();
        RefreshLists();
        RefreshRules();
    }

    /// <summary>
    /// Sessions under MinimumSeconds are discarded; unnamed ones wait in Unresolved and named ones
    /// are queued for upload.
    /// </summary>
    private void Finished(RecordedSession? session)
    {
        if (session == null) return;
        if (session.ActiveSeconds < MinimumSeconds)
        {
            RefreshLists();
            return;
        }
        if (session.GameId.Length == 0)
        {
            // The title comes from the pending prompt when there is one, otherwise the session's
            // own name.
            string title = state.Apps.FirstOrDefault(a => a.Path.Equals(session.Path, StringComparison.OrdinalIgnoreCase))?.Title ?? session.GameName;
            state.Unresolved.Add(new(session with { GameName = title }, session.Path, Path.GetFileName(session.Path), title));
            // Sync is pulled to within five seconds so the unnamed recording is offered for naming
            // soon.
            nextSync = Math.Min(nextSync, Now() + 5000);
        }
        else
        {
            Enqueue(session);
            // Local proof is independent of the network. It remains visible even after a later upload finishes.
            lastSaved = session;
            // The saved banner lasts one refresh interval when SavedCanWrite is true, otherwise
            // five seconds.
            savedUntil = Now() + (SavedCanWrite ? SteamRefreshIntervalMs : 5000);
            foreach (string property in new[] { nameof(SavedTitle), nameof(SavedDuration), nameof(SavedSuggests), nameof(SavedCanWrite), nameof(SavedOnPhone) })
                Changed(property);
            AskForCheckpointAfter(session);
        }
        RefreshLists();
    }

    /// <summary>
    /// Returns false only when the queue is full; a missing game id or an already queued id counts
    /// as handled and returns true.
    /// </summary>
    private bool Enqueue(RecordedSession session)
    {
        if (session == null || session.GameId.Length == 0) return true;
        if (state.Pending.Any(s => s.Id == session.Id)) return true;
        // Do not invent time. If this local cache is full, preserve the recording in Recent for
        // editing and retry/flush only at the next explicit time boundary or on an existing save.
        if (state.Pending.Count >= QueueLimit) return false;
        state.Pending.Add(session);
        // A new upload is scheduled within two seconds unless one is already sooner.
        nextSync = Math.Min(nextSync, Now() + 2000);
        Save();
        return true;
    }

    /// <summary>
    /// Moves unresolved recordings into the upload queue once a confirmed, unblocked,
    /// non-per-session rule names their game.
    /// </summary>
    private void QueueNamed()
    {
        foreach (var waiting in state.Unresolved.ToArray())
        {
            // QueueGuard caps how full Pending may get from this pass.
            if (state.Pending.Count >= QueueGuard) break;
            var rule = state.Rules.FirstOrDefault(r => r.Matches(waiting.Path) && r is { Provisional: false, Blocked: false, PerSession: false });
            // An item leaves Unresolved only if Enqueue accepted it, so a full queue leaves it
            // waiting for the next pass.
            if (rule != null && Enqueue(waiting.Session with { GameId = rule.GameId, GameName = rule.GameName, CoverUrl = rule.CoverUrl }))
                state.Unresolved.Remove(waiting);
        }
    }

    /// <summary>
    /// Handles a naming decision from the phone for an unresolved recording.
    /// </summary>
    private void PhoneDecision(string id, string? gameId, string? name)
    {
        var waiting = state.Unresolved.FirstOrDefault(u => u.Session.Id == id);
        if (waiting != null)
        {
            state.Unresolved.Remove(waiting);
            if (gameId != null && name != null)
            {
                // The named recording goes straight into history with a phone status rather than
                // into Pending.
                AddHistory(waiting.Session with { GameId = gameId, GameName = name, Status = "Named on your phone" });
                if (DetectionPolicy.IsSharedHost(waiting.Path))
                    ForgetHostQuestion(waiting.Path);
                // An explicit catalog answer is stronger than the temporary unknown state created by
                // offline resolution. A historical Ignore or another exact app still wins; per-run
                // temporary rules do not suppress the thousands of queued/offline launches afterwards.
                else if (!state.Rules.Any(r => r.Matches(waiting.Path) && !r.Provisional))
                    ApplyChoice(waiting.Path, new(gameId, name, null, null, true));
            }
        }
        // The id is acknowledged even when no matching unresolved item exists, so a repeated
        // decision is still confirmed to the server.
        if (!state.Acknowledge.Contains(id)) state.Acknowledge.Add(id);
    }

    private void RetryLater()
    {
        // Backoff doubles from 30 s: failures 1 gives 30 s, 5 gives 480 s, and 6 would give 960 s
        // but is capped at 900 s; up to 5 s of random jitter is added.
        failures = Math.Min(failures + 1, 6);
        nextSync = Now() + (long)Math.Min(15_000d * Math.Pow(2, failures), 900_000d) + Random.Shared.Next(5000);
    }

    private void Complete(RecordedSession session, string status)
    {
        // Removing by id first means a completed recording cannot be uploaded again.
        state.Pending.RemoveAll(s => s.Id == session.Id);
        AddHistory(session with { Status = status });
    }

    private void ApplyAccountAvatar(JsonElement reply)
    {
        // A missing or non-string field leaves the avatar unchanged; a string that fails
        // validation becomes an empty address, which clears it.
        if (!reply.TryGetProperty("accountAvatarUrl", out var value) ||
            value.ValueKind != JsonValueKind.String) return;
        string accepted = AvatarSource.TryGetUri(value.GetString(), out var uri) ? uri!.OriginalString : "";
        if (!string.Equals(state.AccountAvatarUrl, accepted, StringComparison.Ordinal))
        {
            state.AccountAvatarUrl = accepted; // accepts a first image or a changed photo
            Changed(nameof(AccountAvatarUrl));
            return;
        }
        // An empty address that is already empty needs no refresh.
        if (accepted.Length == 0) return;
        // WPF deliberately does not redownload from a static URI, so an unchanged address bumps the refresh counter.
        AccountAvatarRefresh++;
        Changed(nameof(AccountAvatarRefresh));
    }

    /// <summary>
    /// History is newest-first with one entry per session id, trimmed to QueueLimit.
    /// </summary>
    private void AddHistory(RecordedSession session)
    {
        state.History.RemoveAll(s => s.Id == session.Id);
        state.History.Insert(0, session);
        if (state.History.Count > QueueLimit) state.History.RemoveRange(QueueLimit, state.History.Count - QueueLimit);
    }

    /// <summary>
    /// Resets the app to pairing: ends sessions, holds state, clears account data and caches, and
    /// shows the pair screen with the message.
    /// </summary>
    private void Disconnected(string message, bool keepRecordings)
    {
        // Ownership ends before sessions are finished so in-flight resolutions see the change at
        // their next Owns check.
        CloseOwnership();
        SettingsOpen = false; activeCheckpointEditor?.Abandon(); PopupsClosed?.Invoke(); DetailOpen = false;
        FinishAllSessions(keepRecordings);
        state.Hold(Now(), keepRecordings);
        // Keeping recordings keeps the identity object with a blank Uid; otherwise it is dropped.
        // Either way Owns becomes false for captured owners.
        if (keepRecordings && state.Identity != null) state.Identity.Uid = "";
        else state.Identity = null;
        ResetSteamState();
        state.AccountName = "";
        accountUnavailable = false;
        failures = 0; lastSaved = null; savedUntil = 0;
        deferred.Clear(); recentApps.Clear(); declined.Clear();
        // The ignore read caches belong to the old account and are cleared.
        ignoredIdentityReads.Clear();
        ignoredIdentityRetryAt.Clear();
        ignoredPathIdentities.Clear();
        code = null; QrPayload = ""; Screen = Screen.Pair; PairInfo = message; nextCodeAttempt = 0; rotations = 0;
        Save();
        RefreshLists();
        Changed(nameof(Connected)); Changed(nameof(AccountName)); Changed(nameof(AccountInitial));
        Changed(nameof(AccountAvatarUrl));
    }

    /// <summary>
    /// Asks for confirmation, tells the server, then disconnects locally without keeping
    /// recordings.
    /// </summary>
    private async Task DisconnectAsync()
    {
        if (!Connected) return;
        if (!await Ui.ConfirmAsync("Disconnect computer",
                "Disconnect this PC from your Lanlevex account? Unsynced recordings on this computer will be removed. Your checkpoints are kept, and this PC's history returns if you reconnect the same account."))
            return;
        // The network semaphore makes this call wait for other requests; server errors are ignored
        // so the local disconnect still happens.
        await network.WaitAsync(stop.Token);
        try { await api.SendAsync(state, "disconnect", new { }, stop.Token); }
        catch (Exception exception) when (exception is ApiException or HttpRequestException or TaskCanceledException or IOException) { }
        finally { network.Release(); }
        // Connected is checked again because the account may have been disconnected while waiting.
        if (!Connected) return;
        SettingsOpen = false;
        Disconnected("This computer is disconnected. Scan the code to connect an account.", false);
    }

    /// <summary>
    /// Precedence is paused, then playing, then saved until savedUntil passes, then ready.
    /// </summary>
    private void UpdateHero()
    {
        selectedSession?.Refresh();
        Hero = Paused ? Hero.Paused : HasActiveSessions ? Hero.Playing : Now() < savedUntil ? Hero.Saved : Hero.Ready;
        foreach (var property in new[] { nameof(CurrentTitle), nameof(CurrentCover), nameof(CurrentNeedsGame),
            nameof(CurrentHasGame), nameof(CurrentMatchText), nameof(CurrentLabel), nameof(HasCurrentLabel),
            nameof(Clock), nameof(ThresholdFraction), nameof(ThresholdText), nameof(ThresholdReached),
            nameof(IsCounting), nameof(PlayingStatus), nameof(Paused), nameof(PauseLabel), nameof(SyncText),
            nameof(SyncHealthy), nameof(TrayText), nameof(AmbientUrl), nameof(Greeting), nameof(TodayText), nameof(GameTotalText),
            nameof(CurrentSessionPaused), nameof(ActiveSessionPauseLabel) })
            Changed(property);
    }

    /// <summary>
    /// Rebuilds the recent, shelf, attention and week views and notifies dependent properties.
    /// </summary>
    private void RefreshLists()
    {
        RefreshRecent();
        RefreshShelf();
        // Attention lists session proposals, then drafts, then prompts from state.Apps, capped at
        // 18 items.
        Attention.Replace(SessionProposals().Concat(DraftsNeedingAttention()).Concat(state.Apps.SelectMany(AttentionFor)).Take(18));
        RefreshWeek();
        foreach (var property in new[] { nameof(HasRecent), nameof(HasMoreRecent), nameof(HasAttention),
            nameof(SyncText), nameof(SyncHealthy), nameof(ShowStartupQuestion) })
            Changed(property);
    }

    /// <summary>
    /// The toast lasts 6.5 seconds; when the window is hidden an operating-system notification is
    /// also raised.
    /// </summary>
    private void ShowToast(bool recognized, string title, string subtitle, Cover cover, string path)
    {
        toastPath = path;
        ToastInfo = false;
        ToastRecognized = recognized;
        ToastTitle = title;
        ToastSubtitle = subtitle;
        ToastCover = cover;
        toastUntil = Now() + 6500;
        ToastVisible = true;
        if (!WindowVisible) Notify?.Invoke(recognized ? $"Tracking {title}" : $"Choose the game for {System.IO.Path.GetFileName(path)}",
            subtitle);
    }

    /// <summary>
    /// With the window hidden only the notification is raised and no toast appears.
    /// </summary>
    private void ShowInfo(string title, string text)
    {
        if (!WindowVisible)
        {
            Notify?.Invoke(title, text);
            return;
        }
        // An empty path makes ToastAction close the toast without opening the picker.
        toastPath = "";
        ToastInfo = true;
        ToastRecognized = false;
        ToastTitle = title;
        ToastSubtitle = text;
        ToastCover = new(title);
        toastUntil = Now() + 5000;
        ToastVisible = true;
        Changed(nameof(ToastActionLabel));
    }

    private void ToastAction()
    {
        ToastVisible = false;
        // The picker opens for the toast's path and is given the recognized flag and the live
        // session's current record id, if any.
        if (toastPath.Length > 0) OpenGamePicker(toastPath, ToastRecognized, SessionFor(toastPath)?.Tracker.Current?.Id);
    }
}
