using System.IO;
using System.Text.Json.Serialization;

namespace Lanlevex.Companion.Core;

// Everything the companion knows about an executable. Read once when the application first appears and
// kept with its tracking rule so its launch keeps explaining itself.
public sealed record ExeDetails(
    string Exe,
    string Product = "",
    string Company = "",
    string Description = "",
    string Original = "",
    string Folder = "",
    string Parent = "",
    string Sha256 = "",
    long? SteamAppId = null,
    long? GogId = null,
    string UninstallName = "",
    string UninstallPublisher = "",
    int? Year = null
)
{
    /// <summary>
    /// Derived from the other fields on each read, so it is never written to JSON and cannot go
    /// stale beside them.
    /// </summary>
    [JsonIgnore]
    public string BestTitle => FirstUseful(UninstallName, Product, Description, Folder, Parent,
        Path.GetFileNameWithoutExtension(Exe));

    private static string FirstUseful(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value) && !DetectionPolicy.IsGenericTitle(value))
                return value.Trim();
        }

        // When every candidate is blank or generic, the file name is returned untrimmed, even if
        // it too is generic.
        return values[^1];
    }
}
