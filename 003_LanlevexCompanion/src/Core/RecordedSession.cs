using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lanlevex.Companion.Core;

/// <summary>
/// A play session recorded by the game sensor.
/// </summary>
public sealed record RecordedSession(
    string Id,
    string GameId,
    string GameName,
    long StartedAt,
    long EndedAt,
    int ActiveSeconds,
    string Status = "Pending",
    string Label = "",
    string Path = "",
    string CoverUrl = "",
    string PromptId = "",
    string CheckpointId = "")
{
    /// <summary>
    /// Declared outside the positional list, so it is not a constructor argument: it stays false
    /// unless set in an initializer or a with expression, and, unlike Duration and When, it is
    /// still written to JSON.
    /// </summary>
    public bool LanleVexequested { get; init; }

    /// <summary>
    /// Recomputed from ActiveSeconds on every read, so it is left out of JSON and cannot drift from
    /// the stored seconds.
    /// </summary>
    [JsonIgnore]
    public string Duration => Format.Duration(ActiveSeconds);

    /// <summary>Day the session ended.</summary>
    [JsonIgnore]
    public string When => Format.Day(EndedAt);
}

/// <summary>
/// A finished session whose game isn't resolved yet, kept with the
/// path, exe and title it was seen with and whether it was uploaded.
/// </summary>
public sealed record UnresolvedSession(
    RecordedSession Session,
    string Path,
    string Exe,
    string Title,
    bool Uploaded = false);

/// <summary>
/// An exe or url that arrived with no catalog match yet, kept with
/// its candidate games and details since it was first seen.
/// </summary>
public sealed record UnresolvedApp(
    string Path,
    string Exe,
    string Title,
    List<CatalogGame> Candidates,
    ExeDetails Details,
    long FirstSeen,
    bool Retry = false);

/// <summary>
/// A manual tie-up of an app to a game.
/// </summary>
public sealed record Correction(string Id, string GameId);
