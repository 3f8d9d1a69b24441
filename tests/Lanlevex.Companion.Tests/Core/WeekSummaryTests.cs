/*
 * Checks WeekSummary.From against a fixed time, with sessions placed whole days before it.
 */
using Lanlevex.Companion.Core;

namespace Lanlevex.Companion.Tests.Core;

public sealed class WeekSummaryTests
{
    [Fact]
    public void SumsTheLastSevenDaysAgainstTheSevenBefore()
    {
        var now = new DateTimeOffset(2026, 12, 13, 20, 0, 0, TimeSpan.FromHours(2));
        long At(int daysAgo) => now.AddDays(-daysAgo).AddHours(-1).ToUnixTimeMilliseconds();
        RecordedSession Session(string id, string game, int daysAgo, int seconds, string status = "Synced") =>
            new(id, game.Length == 0 ? "" : game[..1], game, At(daysAgo) - seconds * 1000L, At(daysAgo), seconds, status);

        // This week counts a (3600 s) and b (1800 s), 5400 s in all. The repeated a, the game-less
        // d, the Overlapping e and the future f are left out, and c falls in the week before.
        // Beta's share is 1800/3600 = 0.5, and 5400 − 1200 = 4200 s reads as 1 h 10.
        var week = WeekSummary.From([
            Session("a", "Alpha", 0, 3600), Session("b", "Beta", 3, 1800), Session("c", "Alpha", 8, 1200),
            Session("a", "Alpha", 1, 999), Session("d", "", 0, 500), Session("e", "Beta", 2, 700, "Overlapping"),
            new("f", "B", "Beta", At(-1) - 1000, At(-1), 1)
        ], now);

        Assert.Equal((5400, 1200, 2), (week.Seconds, week.PreviousSeconds, week.Sessions));
        Assert.Equal(["Alpha", "Beta"], week.Games.Select(g => g.Name));
        Assert.Equal([1, 0.5], week.Games.Select(g => g.Share));
        Assert.Equal(7, week.Days.Count);
        Assert.True(week.Days[6].Today);
        Assert.Equal((3600, 1.0, "Alpha"), (week.Days[6].Seconds, week.Days[6].Share, week.Days[6].Games));
        Assert.Equal(1800, week.Days[3].Seconds);
        Assert.Equal("1 h 10 more than the week before", week.Comparison);
    }
}
