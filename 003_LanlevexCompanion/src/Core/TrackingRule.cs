using System.IO;
using System.Text.Json.Serialization;

namespace Lanlevex.Companion.Core;

public sealed record TrackingRule(
    string Path,
    string GameId,
    string GameName,
    bool Blocked = false,
    bool TrackInBackground = false,
    string Label = "",
    string Source = "",
    string CoverUrl = "",
    ExeDetails Details = null,
    // The fallback rule for an application run when nothing on this PC identified it. Deliberately the
    // weakest rule in the company: any evidence, including this machine learning what the file really is,
    // replaces it, match or decline.
    bool PerSession = false,
    // When the selection was made, as Unix time (0 for rules made before this was recorded). A session
    // rule must count as the user's choice, yet weak against what the matching catalog or this
    // machine's own evidence says once a title is known.
    long ChosenFor = 0,
    // The identity the rule was made for (AppIdentity, or the content hash for a file none of it applies
    // to). Persisted so that a rule which named an executable by itself and which that same evidence had
    // to refuse still refuses as the identical file arrives again in another run, and so that an identity
    // learned in the meantime can promote that selection onto the application it identifies.
    string Identity = ""
)
{
    [JsonIgnore]
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>
    /// Windows paths are case-insensitive, so a differently cased path is the same file.
    /// </summary>
    public bool Matches(string path) =>
        string.Equals(Path, path, StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool Provisional => !Blocked && GameId.Length == 0;

    // Remembers nothing at all about the game beyond that this file advised against tracking, and
    // outlives the executable name it was made for.
    public bool BlocksIdentity(string identity) =>
        Blocked && identity.Length > 0 && ApplicationIdentity == identity;

    // The ignore was made for the identity the evidence named at the time regardless of how it chose to
    // write that answer down. A record that bound the file to its name alone loses nothing by being
    // rewritten under the full identity, which stops anything else from matching the name.
    [JsonIgnore]
    public string ApplicationIdentity => Identity.Length > 0 ? Identity : Core.AppIdentity.From(Details);

    // The rule of a file that advised against tracking, moved onto the file the same application now runs
    // from. Null when this rule is no such thing, names a different file, or was made for an application
    // that cannot be shown to be this one.
    public TrackingRule ReidentifyIgnoredApp(string path, ExeDetails details)
    {
        // Only ignore rules move, and only to a file of the same name; the folder may differ.
        if (!Blocked ||
            !string.Equals(System.IO.Path.GetFileName(path), FileName, StringComparison.OrdinalIgnoreCase))
            return null;
        var identity = Core.AppIdentity.From(details);
        var recorded = ApplicationIdentity;
        // A file with no identity never inherits the ignore; a rule without a recorded identity
        // takes the new one.
        return identity.Length == 0 || (recorded.Length > 0 && recorded != identity)
            ? null
            : this with
            {
                Path = path,
                Identity = identity
            };
    }

    /// <summary>
    /// Blocked takes precedence over provisional, so an ignored rule never reads as waiting.
    /// </summary>
    [JsonIgnore]
    public string Description => Blocked ? "Never tracked" : Provisional ? "Waiting for you to choose the game" :
        GameName + (Label.Length > 0 ? " · " + Label : "");
}
