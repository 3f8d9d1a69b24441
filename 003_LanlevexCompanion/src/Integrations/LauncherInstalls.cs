using System.Text.RegularExpressions;

namespace Lanlevex.Companion.Integrations;

/// <summary>Finds the Steam library install or the GOG install folder that holds an executable.</summary>
public static partial class LauncherInstalls
{
    /// <summary>
    /// Steam keeps each library game under steamapps\common\&lt;installdir&gt;, described by an
    /// appmanifest_&lt;appid&gt;.acf beside common.
    /// </summary>
    public static long? SteamAppId(string path)
    {
        for (var folder = new DirectoryInfo(Path.GetDirectoryName(path)!); folder?.Parent?.Parent != null; folder = folder.Parent)
        {
            if (!folder.Parent.Name.Equals("common", StringComparison.OrdinalIgnoreCase) ||
                !folder.Parent.Parent.Name.Equals("steamapps", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var manifest in Directory.EnumerateFiles(folder.Parent.Parent.FullName, "appmanifest_*.acf"))
            {
                var text = File.ReadAllText(manifest);
                var installDir = InstallDir().Match(text);
                var appId = AppId().Match(text);
                if (installDir.Success && appId.Success && installDir.Groups[1].Value.Equals(folder.Name, StringComparison.OrdinalIgnoreCase))
                    return long.Parse(appId.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            return null;
        }
        return null;
    }

    /// <summary>GOG installs carry a goggame-&lt;id&gt;.info file in their root folder.</summary>
    public static long? GogId(string path)
    {
        var folder = new DirectoryInfo(Path.GetDirectoryName(path)!);
        for (var depth = 0; folder != null && depth < 4; depth++, folder = folder.Parent)
        {
            foreach (var file in Directory.EnumerateFiles(folder.FullName, "goggame-*.info"))
            {
                var id = GogFile().Match(Path.GetFileName(file));
                if (id.Success) return long.Parse(id.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        return null;
    }

    [GeneratedRegex("\"installdir\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase)] private static partial Regex InstallDir();
    [GeneratedRegex("\"appid\"\\s+\"([0-9]{1,12})\"", RegexOptions.IgnoreCase)] private static partial Regex AppId();
    [GeneratedRegex("^goggame-([0-9]{1,12})\\.info$", RegexOptions.IgnoreCase)] private static partial Regex GogFile();
}
