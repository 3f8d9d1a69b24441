/*
 * Summarises recorded play for the seven days ending today, set against the seven days before,
 * using the offset of the given time. From filters and dedupes sessions, then totals both weeks,
 * picks the top three games and builds one bar per day scaled to the busiest day. Letter, Describe
 * and Comparison turn these values into display text.
 */
namespace Lanlevex.Companion.Core;

public sealed record WeekSummary(int Seconds, int PreviousSeconds, int Sessions,
    IReadOnlyList<WeekGame> Games, IReadOnlyList<WeekDay> Days) {
    public static readonly WeekSummary Empty = new(0, 0, 0, [], []);
    private static readonly System.Globalization.CultureInfo English = System.Globalization.CultureInfo.GetCultureInfo("en-US");
    public static WeekSummary From(IEnumerable<RecordedSession> recordings, DateTimeOffset now) {
        // A session counts toward the calendar day on which it ended, in now's offset.
        DateTime Local(RecordedSession s) => DateTimeOffset.FromUnixTimeMilliseconds(s.EndedAt).ToOffset(now.Offset).Date;
        var first = now.Date.AddDays(-6);
        // Drops sessions that have no game id, that end after now, or whose status starts with
        // "Overlapping". It keeps 14 days and, when ids repeat, keeps the first session.
        var sessions = recordings.Where(s => s.GameId.Length > 0 && s.EndedAt <= now.ToUnixTimeMilliseconds() && !s.Status.StartsWith("Overlapping", StringComparison.Ordinal))
            .Where(s => Local(s) >= first.AddDays(-7))
            .GroupBy(s => s.Id).Select(g => g.First()).ToList();
        var current = sessions.Where(s => Local(s) >= first).ToList();
        var topGames = current.GroupBy(s => s.GameId)
            .Select(g => (Recent: g.OrderByDescending(s => s.EndedAt).First(), Seconds: g.Sum(s => s.ActiveSeconds)))
            .OrderByDescending(g => g.Seconds).Take(3).ToList();
        // The floor of 1 keeps the division defined. The top game always gets a share of 1.0.
        var top = topGames.Count == 0 ? 1 : Math.Max(1, topGames[0].Seconds);
        var days = Enumerable.Range(0, 7).Select(i => first.AddDays(i))
            .Select(date => (Date: date, Sessions: current.Where(s => Local(s) == date).ToList())).ToList();
        // In a week with nothing recorded every bar is 0, because busiest falls back to 1.
        var busiest = Math.Max(1, days.Max(d => d.Sessions.Sum(s => s.ActiveSeconds)));
        return new(current.Sum(s => s.ActiveSeconds), sessions.Where(s => Local(s) < first).Sum(s => s.ActiveSeconds), current.Count,
            topGames.Select(g => new WeekGame(g.Recent.GameName, g.Recent.CoverUrl, g.Seconds, (double)g.Seconds / top)).ToList(),
            days.Select(d => new WeekDay(d.Date, d.Sessions.Sum(s => s.ActiveSeconds), (double)d.Sessions.Sum(s => s.ActiveSeconds) / busiest, d.Date == now.Date,
                string.Join(", ", d.Sessions.GroupBy(s => s.GameName).OrderByDescending(g => g.Sum(s => s.ActiveSeconds)).Take(3).Select(g => g.Key)))).ToList());
    }
    public static string Letter(DateTime date) => date.ToString("ddd", English)[..1];
    /// <summary>
    /// A day with less than 60 seconds reads as nothing recorded.
    /// </summary>
    public static string Describe(WeekDay day) => day.Date.ToString("dddd", English) + (day.Seconds < 60 ? " · nothing recorded" : " · " + Format.Duration(day.Seconds) + "\n" + day.Games);
    public string Comparison {
        get {
            // Returns empty when the previous week had under 10 minutes, and a difference under 5
            // minutes reads as the same. For 3600 seconds against 3000, Format.Short(600) is
            // followed by " more than the week before".
            if (PreviousSeconds < 600) return "";
            var change = Seconds - PreviousSeconds;
            return Math.Abs(change) < 300 ? "Same as the week before" : Format.Short(Math.Abs(change)) + (change > 0 ? " more" : " less") + " than the week before";
        }
    }
}
