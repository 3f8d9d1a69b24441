/*
 * Holds the companion's persisted state: account data (rules, app and session queues, history,
 * drafts, corrections), per-machine settings and checkpoint sync bookkeeping. ApplyCheckpointSync
 * merges a server JSON payload into History and Drafts through the confirm and clear helpers.
 * CheckpointLookups picks the sessions still to ask about, and KnowCheckpointLink records the ones
 * already answered. Hold parks the current account's data under its uid and Restore brings it
 * back. Hold, Restore and ClearUnowned all go through ClearAccount, which assigns new lists, so
 * parked copies keep the old ones.
 */
using System.Text.Json;

namespace Lanlevex.Companion.Core;

public sealed class CompanionState
{
    public const int CurrentVersion = 2;
    public int Version { get; set; } = CurrentVersion;
    public DeviceIdentity? Identity { get; set; }
    public string AccountName { get; set; } = "";
    public string AccountAvatarUrl { get; set; } = "";
    public List<TrackingRule> Rules { get; set; } = [];
    public List<UnresolvedApp> Apps { get; set; } = [];
    public List<RecordedSession> Pending { get; set; } = [];
    public List<UnresolvedSession> Unresolved { get; set; } = [];
    public List<string> Acknowledge { get; set; } = [];
    public List<string> Dismiss { get; set; } = [];
    public List<RecordedSession> History { get; set; } = [];
    public RecordedSession? Recovery { get; set; }
    public List<RecordedSession> AdditionalRecovery { get; set; } = [];
    public List<string> SessionOrder { get; set; } = [];
    public List<string> RecentPrograms { get; set; } = [];
    public List<Correction> Corrections { get; set; } = [];
    public List<string> AckRenames { get; set; } = [];
    public List<CheckpointDraft> Drafts { get; set; } = [];
    /// <summary>
    /// Parked account data keyed by uid; Hold keeps at most three entries.
    /// </summary>
    public Dictionary<string, HeldAccount> Held { get; set; } = [];
    /// <summary>
    /// The last revision accepted from the server; it only moves backward on a reset payload.
    /// </summary>
    public long CheckpointSyncRevision { get; set; }
    /// <summary>
    /// Session ids the server has already answered, oldest first, capped at 512 by
    /// KnowCheckpointLink.
    /// </summary>
    public List<string> CheckpointSyncKnownSessions { get; set; } = [];
    /// <summary>
    /// Whether the last payload used per-session links; turning it on clears the known sessions.
    /// </summary>
    public bool UsesSessionCheckpointLinks { get; set; }
    /// <summary>
    /// Reads "reset", "sessionLinks", "revision", an "updates" array and a "links" array; a
    /// non-object value is ignored.
    /// </summary>
    public void ApplyCheckpointSync(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return;
        bool reset = value.TryGetProperty("reset", out var reviewed) && reviewed.ValueKind == JsonValueKind.True;
        bool sessionLinks = value.TryGetProperty("sessionLinks", out var links) && links.ValueKind == JsonValueKind.True;
        long previousRevision = CheckpointSyncRevision;
        // A revision is taken only if it is non-negative and not older than the current one,
        // unless reset is set; e.g. at 7, a payload with 5 is ignored, but 5 with reset is taken.
        if (value.TryGetProperty("revision", out var stored) && stored.TryGetInt64(out var revision) && revision >= 0 && (reset || revision >= previousRevision)) CheckpointSyncRevision = revision;
        bool fullView = value.TryGetProperty("updates", out var updates) && updates.ValueKind == JsonValueKind.Array;
        // A reset or the first session-link payload forgets every known session, so
        // CheckpointLookups asks about them again.
        if (reset || (sessionLinks && !UsesSessionCheckpointLinks)) CheckpointSyncKnownSessions.Clear();
        else if (sessionLinks && fullView && previousRevision != CheckpointSyncRevision)
        {
            // With a newer full view, sessions and drafts whose prompt appears in the updates
            // leave the known list so they are looked up again.
            var promptsInView = updates.EnumerateArray().Select(update => Text(update, "promptId")).Where(id => id.Length > 0).ToHashSet(StringComparer.Ordinal);
            var staleSessions = History.Where(s => promptsInView.Contains(s.PromptId!)).Select(s => s.Id)
                .Concat(Drafts.Where(d => promptsInView.Contains(d.PromptId!)).Select(d => d.SessionId)).ToHashSet(StringComparer.Ordinal);
            CheckpointSyncKnownSessions.RemoveAll(staleSessions.Contains);
        }
        // Stored only after the check above, so that check compares against the previous mode.
        UsesSessionCheckpointLinks = sessionLinks;
        if (value.TryGetProperty("links", out var values) && values.ValueKind == JsonValueKind.Array)
        {
            foreach (var link in values.EnumerateArray())
            {
                var sessionId = Text(link, "sessionId");
                if (sessionId.Length == 0) continue;
                KnowCheckpointLink(sessionId);
                var linkedPromptId = Text(link, "promptId");
                // In session-link mode each link is authoritative: a checkpoint id confirms that
                // exact session, and an empty one clears it unless the link is flagged missing.
                if (sessionLinks)
                {
                    var linkedCheckpointId = Text(link, "checkpointId");
                    if (linkedCheckpointId.Length > 0) ConfirmCheckpointExact(sessionId, linkedPromptId, linkedCheckpointId);
                    else if (!link.TryGetProperty("missing", out var missing) || missing.ValueKind != JsonValueKind.True) ClearCheckpoint(sessionId, linkedPromptId);
                }
                else if (linkedPromptId.Length > 0)
                {
                    // Without session links this pass only records prompts; checkpoints are
                    // applied in the second pass.
                    int idx = History.FindIndex(s => s.Id == sessionId);
                    if (idx >= 0) History[idx] = History[idx] with { PromptId = linkedPromptId };
                    int draft = Drafts.FindIndex(d => d.SessionId == sessionId);
                    if (draft >= 0) Drafts[draft] = Drafts[draft] with { PromptId = linkedPromptId };
                }
            }
            // Runs after every prompt is linked so ConfirmCheckpoint can match other sessions that
            // share a prompt.
            if (!sessionLinks)
                foreach (var link in values.EnumerateArray())
                {
                    var sessionId = Text(link, "sessionId");
                    var checkpointId = Text(link, "checkpointId");
                    if (sessionId.Length > 0 && checkpointId.Length > 0) ConfirmCheckpoint(sessionId, Text(link, "promptId"), checkpointId);
                }
        }
        // Without session links, full-view updates are confirmed through their prompt, with no
        // session id.
        if (!sessionLinks && fullView)
            foreach (var update in updates.EnumerateArray())
            {
                var promptId = Text(update, "promptId");
                var checkpointId = Text(update, "checkpointId");
                if (promptId.Length > 0 && checkpointId.Length > 0) ConfirmCheckpoint("", promptId, checkpointId);
            }
    }
    /// <summary>
    /// Adds the id once; past 512 entries the oldest is dropped, e.g. the 513th add removes index
    /// 0.
    /// </summary>
    public void KnowCheckpointLink(string sessionId)
    {
        if (!CheckpointSyncKnownSessions.Contains(sessionId, StringComparer.Ordinal)) CheckpointSyncKnownSessions.Add(sessionId);
        if (CheckpointSyncKnownSessions.Count > 512) CheckpointSyncKnownSessions.RemoveAt(0);
    }
    /// <summary>
    /// Returns at most 10 distinct unknown session ids: drafts without a checkpoint whose session
    /// isn't pending, then history sessions without one that aren't "Not synced" or "Expired". In
    /// session-link mode, entries that already have a checkpoint qualify too.
    /// </summary>
    public string[] CheckpointLookups()
    {
        return Drafts.Where(d => (UsesSessionCheckpointLinks || d.CheckpointId.Length == 0) && !Pending.Any(p => p.Id == d.SessionId)).Select(d => d.SessionId)
            .Concat(History.Where(s => (UsesSessionCheckpointLinks || s.CheckpointId.Length == 0) && !s.Status.StartsWith("Not synced", StringComparison.Ordinal)
                && !s.Status.StartsWith("Expired", StringComparison.Ordinal)).Select(s => s.Id))
            .Where(id => !CheckpointSyncKnownSessions.Contains(id, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).Take(10).ToArray();
    }
    /// <summary>
    /// With an empty prompt this falls back to an exact session match; otherwise every history
    /// session with this id or this prompt is marked as saved.
    /// </summary>
    public void ConfirmCheckpoint(string sessionId, string? promptId, string checkpointId)
    {
        if (checkpointId.Length == 0) return;
        bool sameChain(string id, string? prompt) => id == sessionId || promptId!.Length > 0 && promptId == prompt;
        if (promptId!.Length == 0)
        {
            ConfirmCheckpointExact(sessionId, promptId, checkpointId);
            return;
        }
        for (int i = 0; i < History.Count; i++)
            if (sameChain(History[i].Id, History[i].PromptId))
                History[i] = History[i] with { Status = "Checkpoint saved", CheckpointId = checkpointId };
        // History is updated first, so a draft also matches when its session now carries this
        // checkpoint id. Matching drafts are reopened with a notice that their text is kept.
        for (int i = 0; i < Drafts.Count; i++)
        {
            var draft = Drafts[i];
            if (sameChain(draft.SessionId, draft.PromptId) || History.Any(s => s.Id == draft.SessionId && s.CheckpointId == checkpointId))
                Drafts[i] = draft with { CheckpointId = checkpointId, Closed = false, Error = "This checkpoint is already saved in your journal. Your text is kept here." };
        }
    }
    /// <summary>
    /// Updates only entries with this session id; an empty prompt keeps each entry's existing
    /// prompt.
    /// </summary>
    private void ConfirmCheckpointExact(string sessionId, string? promptId, string checkpointId)
    {
        for (int i = 0; i < History.Count; i++)
            if (History[i].Id == sessionId)
                History[i] = History[i] with { Status = "Checkpoint saved", CheckpointId = checkpointId, PromptId = promptId!.Length > 0 ? promptId : History[i].PromptId };
        for (int i = 0; i < Drafts.Count; i++)
            if (Drafts[i].SessionId == sessionId)
                Drafts[i] = Drafts[i] with { CheckpointId = checkpointId, Closed = false, Error = "This checkpoint is already saved in your journal. Your text is kept here.", PromptId = promptId!.Length > 0 ? promptId : Drafts[i].PromptId };
    }
    /// <summary>
    /// A saved history entry goes back to "Synced", and its prompt is overwritten even when the
    /// given one is empty.
    /// </summary>
    private void ClearCheckpoint(string sessionId, string? promptId)
    {
        for (int i = 0; i < History.Count; i++)
        {
            var session = History[i];
            if (session.Id != sessionId) continue;
            bool wasSaved = session.CheckpointId.Length > 0 || session.Status == "Checkpoint saved";
            History[i] = session with { Status = wasSaved ? "Synced" : session.Status, CheckpointId = "", PromptId = promptId! };
        }
        for (int i = 0; i < Drafts.Count; i++)
        {
            var draft = Drafts[i];
            if (draft.SessionId != sessionId) continue;
            // Drafts that had a checkpoint are reopened and asked for review; others just get the
            // new prompt.
            Drafts[i] = draft.CheckpointId.Length == 0
                ? draft with { PromptId = promptId! }
                : draft with { PromptId = promptId!, CheckpointId = "", Closed = false, Error = "Review this draft and save it for this recording." };
        }
    }
    /// <summary>
    /// Returns the named string property, or "" when it is missing or not a string.
    /// </summary>
    private static string Text(JsonElement value, string name) => value.TryGetProperty(name, out var text) && text.ValueKind == JsonValueKind.String ? text.GetString() ?? "" : "";
    public bool AskedStartup { get; set; }
    public bool StartMinimized { get; set; }
    public bool AskForCheckpoint { get; set; } = true;
    public bool ShowResume { get; set; } = true;
    public bool HelpImproveMatching { get; set; } = true;
    public string Theme { get; set; } = "Dark";
    public string ComputerName { get; set; } = Environment.MachineName;
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public bool Paused { get; set; }
    public bool TrackGamesInBackground { get; set; }
    public bool CanCheckpoint { get; set; }
    public CheckpointShortcutGesture? CheckpointShortcut { get; set; }
    /// <summary>
    /// Hands Recovery out once: it is cleared even when null is returned. Null comes back when
    /// there are fewer than one active second or the session is already in Pending or Unresolved.
    /// </summary>
    public RecordedSession? TakeRecovery()
    {
        var session = Recovery; Recovery = null;
        return session is null || session.ActiveSeconds < 1 || Pending.Any(s => s.Id == session.Id) || Unresolved.Any(u => u.Session.Id == session.Id) ? null : session;
    }
    public IReadOnlyList<RecordedSession> TakeRecoveries()
    {
        var first = TakeRecovery(); var additional = AdditionalRecovery; AdditionalRecovery = [];
        var queued = Pending.Select(s => s.Id).Concat(Unresolved.Select(u => u.Session.Id)).ToHashSet(StringComparer.Ordinal);
        if (first is not null) queued.Add(first.Id);
        // queued.Add returns false for ids already seen, so queued, duplicate and sub-second
        // sessions are dropped; the first recovery then leads the list.
        var all = additional.Where(s => s.ActiveSeconds >= 1 && queued.Add(s.Id)).ToList();
        if (first is not null) all.Insert(0, first);
        return all;
    }
    /// <summary>
    /// Returns false when the id isn't unresolved, after "recorded" removes it, or after waiting,
    /// handled or rejected marks it Uploaded. Returns true, leaving the entry unchanged, for a
    /// resource-exhausted rejection or any other status.
    /// </summary>
    public bool ApplyPendingSyncResult(string id, string status, string? reason = null)
    {
        int index = Unresolved.FindIndex(u => u.Session.Id == id);
        if (index < 0) return false;
        if (status == "recorded") { Unresolved.RemoveAt(index); return false; }
        if (status == "rejected" && reason == "resource-exhausted") return true;
        bool releasable = status == "waiting" || status == "handled" || status == "rejected";
        if (!releasable) return true;
        Unresolved[index] = Unresolved[index] with { Uploaded = true };
        return false;
    }
    public void Hold(long now, bool keepRecordings)
    {
        // Without a uid nothing is parked; the account data is cleared either way and only blocked
        // rules stay.
        string uid = Identity?.Uid ?? "";
        if (uid.Length > 0)
        {
            // By default only history, the rules that are neither blocked nor provisional, and the
            // sync state are parked.
            var held = new HeldAccount { HeldAt = now, History = History, Rules = Rules.Where(r => !r.Blocked && !r.Provisional).ToList() };
            held.CheckpointSyncRevision = CheckpointSyncRevision; held.CheckpointSyncKnownSessions = CheckpointSyncKnownSessions; held.UsesSessionCheckpointLinks = UsesSessionCheckpointLinks;
            if (keepRecordings)
            {
                // With keepRecordings, provisional rules, the queues, corrections and drafts are
                // parked too.
                held.Rules = Rules.Where(r => !r.Blocked).ToList(); held.Apps = Apps; held.Pending = Pending; held.Unresolved = Unresolved;
                held.Acknowledge = Acknowledge; held.Dismiss = Dismiss; held.Corrections = Corrections; held.Drafts = Drafts;
            }
            Held[uid] = held;
            // Keeps the three most recent holds by HeldAt, including the one just stored.
            foreach (var old in Held.OrderByDescending(h => h.Value.HeldAt).Skip(3).Select(h => h.Key).ToArray()) Held.Remove(old);
        }
        ClearAccount();
        Rules = Rules.Where(r => r.Blocked).ToList();
    }
    public void Restore(string uid)
    {
        // Always starts from a cleared account; for an unknown uid only the blocked rules remain,
        // and a found hold is removed from Held.
        ClearAccount();
        Rules = Rules.Where(r => r.Blocked).ToList();
        if (!Held.Remove(uid, out var account)) return;
        // Held rules covered by a blocked rule are dropped and blocked rules go last, so
        // TakeLast(500) trims the oldest held rules first; e.g. 480 held plus 30 blocked keeps the
        // last 470 held.
        Rules = account.Rules.Where(r => !Rules.Any(b => b.Matches(r.Path))).Concat(Rules).TakeLast(500).ToList();
        Apps = account.Apps; Pending = account.Pending; Unresolved = account.Unresolved; History = account.History;
        Acknowledge = account.Acknowledge; Dismiss = account.Dismiss;
        Corrections = account.Corrections; Drafts = account.Drafts;
        CheckpointSyncRevision = account.CheckpointSyncRevision; CheckpointSyncKnownSessions = account.CheckpointSyncKnownSessions;
        UsesSessionCheckpointLinks = account.UsesSessionCheckpointLinks;
    }
    public void ClearUnowned()
    {
        ClearAccount();
        Rules = Rules.Where(r => r.Blocked).ToList();
    }
    /// <summary>
    /// Assigns new lists instead of clearing the old ones, so lists parked by Hold stay intact;
    /// settings, Identity and Held are left alone.
    /// </summary>
    private void ClearAccount()
    {
        Apps = []; Pending = []; Unresolved = []; History = []; Acknowledge = []; Dismiss = []; Corrections = [];
        AckRenames = []; Drafts = []; Recovery = null; AdditionalRecovery = []; SessionOrder = []; RecentPrograms = []; CanCheckpoint = false;
        CheckpointSyncRevision = 0; CheckpointSyncKnownSessions = []; UsesSessionCheckpointLinks = false; AccountAvatarUrl = "";
    }
    /// <summary>
    /// Sums active seconds over earlier sessions of the same game that form one sitting, walking
    /// back from the newest.
    /// </summary>
    public int SittingSeconds(RecordedSession session)
    {
        int total = session.ActiveSeconds;
        long startedAt = session.StartedAt;
        var previous = History.Concat(Pending)
            .Where(s => s.Id != session.Id && s.GameId == session.GameId && s.EndedAt <= session.StartedAt + 1000)
            .OrderByDescending(s => s.EndedAt);
        foreach (var old in previous)
        {
            // A gap over 30*60*1000 (30 minutes in milliseconds) ends the sitting; e.g. from a
            // start of 5,000,000, an earlier end at 4,000,000 continues, while one at 3,000,000
            // stops.
            if (startedAt - old.EndedAt > 30 * 60 * 1000) break;
            // A saved checkpoint closes the earlier sitting.
            if (old.Status.StartsWith("Checkpoint saved", StringComparison.Ordinal)) break;
            // Overlapping sessions are skipped without moving startedAt, so the next gap is
            // measured from the last counted session.
            if (old.Status.StartsWith("Overlapping", StringComparison.Ordinal)) continue;
            total += old.ActiveSeconds;
            startedAt = old.StartedAt;
        }
        return total;
    }
}
