/*
 * Tests for CompanionState that build a state in memory, feed it checkpoint-sync JSON through
 * Apply or call its account and sitting methods directly, then read the fields back. Later
 * assertions in a test depend on the calls before them, since the state is changed in place.
 */
using System.Text.Json;
using Lanlevex.Companion.Core;

namespace Lanlevex.Companion.Tests.Core;

public sealed class CompanionStateTests
{
    /// <summary>
    /// Every session here belongs to game "42", "Space Trek". The defaults give a synced 60-second
    /// session ending at 1000 ms with no checkpoint.
    /// </summary>
    static RecordedSession Session(string id, long startedAt = 0, long endedAt = 1000, int seconds = 60, string status = "Synced", string checkpoint = "") =>
        new(id, "42", "Space Trek", startedAt, endedAt, seconds, status, CheckpointId: checkpoint);

    /// <summary>
    /// The parsed document is disposed as soon as ApplyCheckpointSync returns.
    /// </summary>
    static void Apply(CompanionState state, string json)
    {
        using var document = JsonDocument.Parse(json);
        state.ApplyCheckpointSync(document.RootElement);
    }

    [Fact]
    public void PromptLinksChainCheckpointsAndTheRevisionOnlyMovesForward()
    {
        var state = new CompanionState { History = [Session("s1"), Session("s2")] };
        state.Drafts.Add(new CheckpointDraft("s2", "42", "Space Trek", "", 60, 1000));

        // Only s1's link names a checkpoint, yet s2 and s2's draft also receive c1, because both
        // links share prompt p1.
        Apply(state, """{"revision":5,"links":[{"sessionId":"s1","promptId":"p1","checkpointId":"c1"},{"sessionId":"s2","promptId":"p1"}]}""");

        Assert.All(state.History, s => Assert.Equal(("Checkpoint saved", "c1", "p1"), (s.Status, s.CheckpointId, s.PromptId)));
        Assert.Equal("c1", state.Drafts[0].CheckpointId);
        Assert.Equal(["s1", "s2"], state.CheckpointSyncKnownSessions);
        // Without reset, a revision below the stored 5 leaves 5 in place. With reset, the lower 3
        // is taken and the known-session list is emptied.
        Apply(state, """{"revision":3}""");
        Assert.Equal(5, state.CheckpointSyncRevision);
        Apply(state, """{"revision":3,"reset":true}""");
        Assert.Equal(3, state.CheckpointSyncRevision);
        Assert.Empty(state.CheckpointSyncKnownSessions);
    }

    [Fact]
    public void SessionLinksConfirmClearOrKeepEachSession()
    {
        var state = new CompanionState { History = [Session("s1", checkpoint: "old", status: "Checkpoint saved"), Session("s2", checkpoint: "c2", status: "Checkpoint saved"), Session("s3")] };
        // s3 is already known, yet it appears only once in the list afterwards.
        state.KnowCheckpointLink("s3");

        // In session-link mode, an empty prompt clears s1 back to Synced with no checkpoint, a
        // missing entry leaves s2's c2 alone, and s3 takes c3.
        Apply(state, """{"sessionLinks":true,"links":[{"sessionId":"s1","promptId":""},{"sessionId":"s2","missing":true},{"sessionId":"s3","checkpointId":"c3"}]}""");

        Assert.Equal(("Synced", ""), (state.History[0].Status, state.History[0].CheckpointId));
        Assert.Equal("c2", state.History[1].CheckpointId);
        Assert.Equal("c3", state.History[2].CheckpointId);
        Assert.True(state.UsesSessionCheckpointLinks);
        Assert.Equal(["s1", "s2", "s3"], state.CheckpointSyncKnownSessions);
    }

    [Fact]
    public void LookupsSkipKnownUnsyncedAndQueuedSessions()
    {
        var state = new CompanionState
        {
            History = [Session("known"), Session("saved", checkpoint: "c"), Session("local", status: "Not synced"), .. Enumerable.Range(0, 12).Select(i => Session("h" + i))],
            Pending = [Session("queued")],
            Drafts = [new("queued", "42", "Space Trek", "", 60, 1000), new("draft", "42", "Space Trek", "", 60, 1000)]
        };
        state.KnowCheckpointLink("known");

        // Four sessions are skipped: the known one, the one with a checkpoint, the Not synced one,
        // and the queued one despite its draft. The draft comes first, then h0 to h8, ten items
        // out of twelve h sessions.
        Assert.Equal(["draft", .. Enumerable.Range(0, 9).Select(i => "h" + i)], state.CheckpointLookups());
        // With session links on, a session that already holds a checkpoint is looked up again.
        state.UsesSessionCheckpointLinks = true;
        Assert.Contains("saved", state.CheckpointLookups());
    }

    [Fact]
    public void SigningOutHoldsTheAccountAndReconnectingRestoresIt()
    {
        var state = new CompanionState
        {
            Identity = new() { Uid = "u1" },
            History = [Session("s1")],
            Pending = [Session("s2")],
            Rules = [new(@"C:\a.exe", "1", "A"), new(@"C:\b.exe", "", ""), new(@"C:\c.exe", "", "", Blocked: true)]
        };

        // After holding without recordings, only the blocked rule remains. Restoring brings back
        // s1 and rule a, but not the pending s2 or rule b, which has no game.
        state.Hold(100, keepRecordings: false);

        Assert.Empty(state.History);
        Assert.Equal([@"C:\c.exe"], state.Rules.Select(r => r.Path));
        state.Restore("u1");
        Assert.Equal(["s1"], state.History.Select(s => s.Id));
        Assert.Empty(state.Pending);
        Assert.Equal([@"C:\a.exe", @"C:\c.exe"], state.Rules.Select(r => r.Path));

        // Holding four accounts at times 200 to 500 keeps only three. u1, held earliest, is
        // dropped, so restoring it leaves Pending empty.
        foreach (var (uid, at) in new[] { ("u1", 200L), ("u2", 300L), ("u3", 400L), ("u4", 500L) })
        {
            state.Identity = new() { Uid = uid };
            state.Pending = [Session("p-" + uid)];
            state.Hold(at, keepRecordings: true);
        }
        Assert.Equal(["u2", "u3", "u4"], state.Held.Keys.Order());
        state.Restore("u4");
        Assert.Equal(["p-u4"], state.Pending.Select(s => s.Id));
        state.Restore("u1");
        Assert.Empty(state.Pending);
    }

    [Fact]
    public void ASittingJoinsSessionsWithShortBreaksUntilACheckpoint()
    {
        const long minute = 60_000;
        var state = new CompanionState
        {
            History =
            [
                Session("old", 0, 10 * minute, 600, "Checkpoint saved"),
                Session("first", 30 * minute, 40 * minute, 600),
                Session("overlap", 50 * minute, 55 * minute, 300, "Overlapping"),
                Session("other", 45 * minute, 58 * minute, 900) with { GameId = "7" }
            ],
            Pending = [Session("second", 60 * minute, 70 * minute, 600)]
        };

        // Breaks of 20 minutes join now, second (from Pending) and first, giving 3 × 600 s.
        // overlap, other (game 7) and old (a saved checkpoint) stay out. later starts 61 minutes
        // after second ends, so only its own 600 s count.
        Assert.Equal(600 + 600 + 600, state.SittingSeconds(Session("now", 90 * minute, 100 * minute, 600)));
        Assert.Equal(600, state.SittingSeconds(Session("later", 101 * minute + 30 * minute, 140 * minute, 600)));
    }
}
