namespace Lanlevex.Companion.Core;

/// <summary>
/// The most recent play of a game. <see cref="Away"/> describes how long ago that was in days,
/// weeks or months.
/// </summary>
public sealed record ResumeInfo(string GameId, string Name, int Days, string NextStep, string Comment, int? Progress, string CoverUrl = "")
{
    /// <summary>
    /// Whole-number division rounds down: 13 days gives "13 days", 20 gives "2 weeks", 59 gives "8
    /// weeks", 75 gives "2 months".
    /// </summary>
    public string Away => Days < 14 ? $"{Days} days since you last played"
        : Days < 60 ? $"{Days / 7} weeks since you last played"
        : $"{Days / 30} months since you last played";
}
