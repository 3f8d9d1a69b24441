/*
 * Holds one session's checkpoint as an immutable record; any omitted field defaults to zero, false
 * or an empty string.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace Lanlevex.Companion.Core;

/// <summary>
/// A checkpoint held locally for a recorded session.
/// </summary>
public sealed record CheckpointDraft(
    string SessionId, string GameId, string GameName, string CoverUrl,
    int Seconds, long EndedAt, double Score = 0, string Comment = "", string NextStep = "",
    string Status = "", bool IsSpoiler = false, string Error = "",
    string PromptId = "",
    string CheckpointId = "", bool Closed = false)
{
    /// <summary>
    /// Reads EndedAt as Unix milliseconds in local time, so the date can differ from the UTC date
    /// near midnight.
    /// </summary>
    [JsonIgnore] public string PlayedDate => DateTimeOffset.FromUnixTimeMilliseconds(EndedAt).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
