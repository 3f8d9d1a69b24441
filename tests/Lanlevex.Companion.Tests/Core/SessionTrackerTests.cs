/*
 * Tests for SessionTracker driven tick by tick. The Tick helper advances its own monotonic clock
 * beside the wall-clock time given, so a test can keep the two in step or let them drift to model
 * play, away time and clock jumps.
 */
using Lanlevex.Companion.Core;

namespace Lanlevex.Companion.Tests.Core;

public sealed class SessionTrackerTests
{
    const string Game = @"C:\Games\Space Trek\spacetrek.exe";
    const long T0 = 1_800_000_000_000;
    static readonly TrackingRule[] Rules = [new(Game, "42", "Space Trek")];
    static readonly WindowObservation Focused = new(Game, "Space Trek", 7, 99, true);

    readonly SessionTracker tracker = new();
    /// <summary>
    /// Monotonic seconds, shared by every Tick call within one test instance.
    /// </summary>
    double monotonic = 1000;

    RecordedSession? Tick(WindowObservation? seen, long utcMs, bool running = true, bool keepOpen = false, double step = 2)
    {
        monotonic += step;
        return tracker.Tick(seen, Rules, utcMs, monotonic, false, running, false, keepOpen);
    }

    void Play(int ticks, long from = T0)
    {
        // Ticks land 2 s apart on both clocks, and none may close a session.
        for (var i = 0; i < ticks; i++) Assert.Null(Tick(Focused, from + i * 2000L));
    }

    [Fact]
    public void RecordsFocusedTimeAndEndsWhenTheGameCloses()
    {
        // Ten ticks span nine 2-second gaps, so 18 s are credited.
        Play(10);
        Assert.Equal(18, tracker.Current!.ActiveSeconds);

        Assert.Null(Tick(null, T0 + 20_000, running: false));
        // The first tick with the game not running keeps the session; the second ends it. The end
        // time is the last focused tick, T0 + 18 s.
        var session = Tick(null, T0 + 24_000, running: false)!;

        Assert.Equal(("42", 18, T0, T0 + 18_000, Game), (session.GameId, session.ActiveSeconds, session.StartedAt, session.EndedAt, session.Path));
        Assert.Null(tracker.Current);
    }

    [Fact]
    public void AwayTimeCountsNothingAndEndsTheSessionAfterFifteenMinutes()
    {
        Play(3);
        var elsewhere = Focused with { Path = @"C:\Windows\explorer.exe" };
        const double away = SessionTracker.AwayMs / 1000.0;
        // Being elsewhere for exactly AwayMs keeps the session open. One millisecond more closes
        // it with only the 4 focused seconds.
        Assert.Null(Tick(elsewhere, T0 + 4000 + SessionTracker.AwayMs, step: away));
        var session = Tick(elsewhere, T0 + 4001 + SessionTracker.AwayMs)!;
        Assert.Equal(4, session.ActiveSeconds);

        Play(3, T0 + 2 * SessionTracker.AwayMs);
        // With keepOpen set, even twice that absence leaves the session open.
        Assert.Null(Tick(elsewhere, T0 + 4 * SessionTracker.AwayMs, keepOpen: true, step: 2 * away));
    }

    [Fact]
    public void ABlockingRuleWinsOverATrackingRuleForTheSamePath()
    {
        // The blocking rule differs only by case and comes second, yet no session starts.
        TrackingRule[] rules = [new(Game, "42", "Space Trek"), new(Game.ToUpperInvariant(), "", "", Blocked: true)];
        tracker.Tick(Focused, rules, T0, 1, false);
        tracker.Tick(Focused, rules, T0 + 2000, 3, false);
        Assert.Null(tracker.Current);
    }

    [Fact]
    public void SplitsAtTheTwentyFourHourCapAndCarriesTheRest()
    {
        Play(2);
        // 2 s played, plus 86,397 s backdated, plus 2 s more make 86,401 s. 86,400 go into the
        // session capped at T0 + 3000, and the remaining 1 s starts the next one there.
        tracker.Backdate(24 * 60 * 60 - 3);

        var capped = Tick(Focused, T0 + 4000)!;

        Assert.Equal((24 * 60 * 60, T0 + 3000), (capped.ActiveSeconds, capped.EndedAt));
        Assert.Equal(capped.StartedAt + SessionTracker.MaxSessionMs, capped.EndedAt);
        Assert.Equal((T0 + 3000, 1), (tracker.Current!.StartedAt, tracker.Current.ActiveSeconds));
    }

    [Fact]
    public void AClockJumpEndsTheSessionWithoutCreditingTheJump()
    {
        Play(3);
        // The wall clock jumps 60 s while the monotonic clock moves 2 s. The session ends at the
        // last good tick with 4 s, and a new one starts at zero. The later backwards jump to T0
        // likewise ends the session begun at T0 + 64 s.
        var session = Tick(Focused, T0 + 4000 + 60_000)!;
        Assert.Equal((4, T0 + 4000), (session.ActiveSeconds, session.EndedAt));
        Assert.Equal(0, tracker.Current!.ActiveSeconds);

        Play(2, T0 + 66_000);
        var backwards = Tick(Focused, T0)!;
        Assert.Equal((T0 + 64_000, 4), (backwards.StartedAt, backwards.ActiveSeconds));
    }

    [Fact]
    public void BackdatingNeverReachesIntoTheSessionBefore()
    {
        Play(2);
        var first = tracker.Finish()!;
        Play(2, T0 + 10_000);

        // The backdate stops at the previous session's end, T0 + 2 s. It adds only the 8 s up to
        // T0 + 10 s to the 2 s played.
        tracker.Backdate(3600);

        Assert.Equal(first.EndedAt, tracker.Current!.StartedAt);
        Assert.Equal(2 + 8, tracker.Current.ActiveSeconds);
    }
}
