namespace Lanlevex.Companion.Core;

public sealed class SessionTracker
{
    public const long AwayMs = 15 * 60_000;
    public const long ClosedMs = 4_000;
    public const long MaxSessionMs = 24 * 60 * 60_000;

    RecordedSession? current;
    string path = "";
    long processStart;
    double lastTick;
    long lastFocus;
    long lastEnd;
    bool wasTracking;
    double seconds;

    public RecordedSession? Current => current is null ? null : current with { ActiveSeconds = (int)seconds };
    public string CurrentPath => current is null ? "" : path;
    public int CurrentProcessId { get; private set; }
    public long CurrentProcessStart => current is null ? 0 : processStart;
    public bool IsCounting { get; private set; }

    /// <summary>Reset the tick baseline. Call after the machine wakes: the second
    /// that elapsed asleep must not be counted as playtime.</summary>
    public void PauseCounting()
    {
        // Do not award a second spanning the interruption; the content cannot have
        // been observed in the background while the PC was asleep/suspended.
        wasTracking = false; IsCounting = false;
    }

    public RecordedSession? Tick(WindowObservation? observation, IReadOnlyList<TrackingRule> rules, long utcMs,
        double monotonicSeconds, bool suspended, bool running = true, bool trackInBackground = false, bool keepOpenWhileRunning = false)
    {
        // Monotonic deltas must not create credit after sleep, a hang, or clock movement.
        var deltaSeconds = monotonicSeconds - lastTick;
        lastTick = monotonicSeconds;
        // Sorting blocked rules first means a blocking rule wins over a tracking rule for the same
        // path.
        var matched = observation is null ? null : rules.Where(r => r.Matches(observation.Path)).OrderByDescending(r => r.Blocked).FirstOrDefault();
        var tracking = !suspended && matched is not null && !matched.Blocked &&
            (observation!.Foreground || matched.TrackInBackground || trackInBackground);

        // A backwards clock, or a forward jump of more than 10s between close ticks,
        // cannot be earned playtime.
        var clockJump = current is not null &&
            (utcMs < current.EndedAt || utcMs - current.EndedAt > 10_000 && deltaSeconds <= 5 && wasTracking);
        // The cap counts from StartedAt, so backdating uses up the remaining range as well.
        var exceededLimit = current is not null && utcMs - current.StartedAt >= MaxSessionMs;
        var retarget = tracking && current is not null && (
            !string.Equals(path, observation!.Path, StringComparison.OrdinalIgnoreCase) ||
            processStart != observation.ProcessStartedAt ||
            current.GameId != matched!.GameId);
        var blocked = current is not null && matched?.Blocked == true &&
            string.Equals(path, observation!.Path, StringComparison.OrdinalIgnoreCase);
        // Leave Idle only after the complete timeout; the current continuous span
        // retains its honest elapsed measurement until that moment.
        var idleTimedOut = !(running && keepOpenWhileRunning) &&
            utcMs - lastFocus > (tracking || running ? AwayMs : ClosedMs);

        RecordedSession? completed = null;
        var end = utcMs;
        double carry = 0;
        // Credit is only given for continuous close ticks: no more than 5 s of monotonic time, and
        // never more than the wall clock moved since the last end.
        var elapsed = current is not null && tracking && wasTracking && deltaSeconds > 0 && deltaSeconds <= 5 &&
            utcMs >= current.EndedAt
            ? Math.Min(deltaSeconds, (utcMs - current.EndedAt) / 1000.0) : 0;

        if (current is not null && (suspended || blocked || clockJump || exceededLimit || retarget || idleTimedOut))
        {
            // Only a session that hit the cap cleanly is cut exactly at the 24-hour mark; the
            // extra time goes to the next session. For example, with 2 s elapsed and 0.5 s left
            // before the cap, 0.5 s is kept and 1.5 s is carried over.
            if (exceededLimit && !clockJump && !retarget && !idleTimedOut && elapsed > 0)
            {
                end = current.StartedAt + MaxSessionMs;
                var allowed = Math.Min(elapsed, (end - current.EndedAt) / 1000.0);
                seconds += allowed;
                carry = elapsed - allowed;
                current = current with { EndedAt = end };
            }
            // Finish zeroes seconds, so carry has to be taken before this and applied to the new
            // session.
            completed = Finish();
        }

        if (tracking)
        {
            if (current is null)
            {
                // StartedAt is end, which is the cap boundary after a split, so a following
                // session starts where the capped one stopped.
                current = new RecordedSession(Guid.NewGuid().ToString("N"), matched!.GameId, matched.GameName,
                    end, utcMs, 0, "Pending", matched.Label, observation!.Path, matched.CoverUrl, "", "");
                path = observation.Path; processStart = observation.ProcessStartedAt; CurrentProcessId = observation.ProcessId;
                seconds = carry;
            }
            else
            {
                seconds += elapsed;
            }
            current = current with { EndedAt = utcMs, ActiveSeconds = (int)seconds };
            // The idle timeout is measured from the last tracked tick, not from the session start.
            lastFocus = utcMs;
        }
        wasTracking = tracking;
        IsCounting = tracking;
        return completed;
    }

    public void Backdate(double extraSeconds)
    {
        if (current is null || extraSeconds <= 0) return;
        // Never grow past the range limit, and never cross the previous
        // session's end -- that last clamp is what stops stacked backdates
        // from burrowing into history that is already recorded.
        var allowed = (long)Math.Min(extraSeconds * 1000, MaxSessionMs - (current.EndedAt - current.StartedAt));
        // lastEnd is only set by Finish, so the first session after startup is limited only by the
        // cap.
        if (lastEnd > 0) allowed = Math.Min(allowed, current.StartedAt - lastEnd);
        if (allowed <= 0) return;  // nothing left to give -- refuse silently
        current = current with { StartedAt = current.StartedAt - allowed };
        seconds += allowed / 1000.0;
    }

    /// Reassign the current recording to another game.
    public void Reassign(string gameId, string gameName, string coverUrl = "")
    {
        if (current is null) return;
        current = current with { GameId = gameId, GameName = gameName, CoverUrl = coverUrl };
    }

    public RecordedSession? Finish()
    {
        var completed = Current;
        if (completed is not null) lastEnd = completed.EndedAt;
        current = null; seconds = 0; wasTracking = IsCounting = false;
        CurrentProcessId = 0;
        // Sessions under one second, or with no positive span, are dropped, but they still move
        // lastEnd.
        if (completed is null || completed.ActiveSeconds < 1 || completed.EndedAt <= completed.StartedAt) return null;
        return completed;
    }
}
