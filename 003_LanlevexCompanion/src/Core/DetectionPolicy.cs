using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Lanlevex.Companion.Core
{
    /// <summary>
    /// Pure rules with no I/O: callers gather file names, paths and signals, so each rule can be
    /// tested on plain values.
    /// </summary>
    public static class DetectionPolicy
    {
        // Executables that are never games: shell, browsers, chat, media,
        // development and office tools, launchers, overlays and remote desktops.
        private static readonly HashSet<string> NeverGames = new(StringComparer.OrdinalIgnoreCase)
        {
            "explorer", "applicationframehost", "shellexperiencehost", "startmenuexperiencehost",
            "searchhost", "searchapp", "lockapp", "textinputhost", "systemsettings", "taskmgr",
            "mmc", "regedit", "control", "dwm", "sihost", "ctfmon", "rundll32", "dllhost",

            "chrome", "msedge", "firefox", "opera", "opera_gx", "brave", "vivaldi", "iexplore", "arc",
            "discord", "slack", "teams", "ms-teams", "zoom", "skype", "telegram", "whatsapp", "signal",

            "vlc", "mpc-hc", "mpc-hc64", "mpc-be64", "potplayer", "potplayermini", "potplayermini64",
            "spotify", "wmplayer", "music.ui", "video.ui", "netflix", "plex",

            "code", "devenv", "rider64", "idea64", "pycharm64", "webstorm64", "studio64",
            "windowsterminal", "cmd", "powershell", "pwsh", "conhost",

            "notepad", "notepad++", "sublime_text", "winword", "excel", "powerpnt", "outlook", "onenote",
            "acrobat", "acrord32", "photoshop", "illustrator", "afterfx", "premiere pro", "blender",
            "obs64", "obs32",

            "steam", "steamwebhelper", "galaxyclient", "epicgameslauncher", "eadesktop", "origin",
            "ubisoftconnect", "upc", "battle.net", "riotclientservices", "gamebar", "gamebarftserver",
            "xboxpcapp", "gamingservices", "nvidia share", "nvcontainer", "nvidia app", "radeonsoftware",
            "msiafterburner", "rtss",

            "photos", "microsoft.photos", "calculatorapp", "mspaint", "snippingtool", "screenclippinghost",
            "winstore.app", "phoneexperiencehost", "widgets", "msteams", "webex", "playnite.desktopapp",
            "playnite.fullscreenapp", "heroic", "itch", "amazon games", "minecraftlauncher", "wallpaper32", "wallpaper64",

            "mstsc", "msrdc", "teamviewer", "anydesk", "parsecd", "moonlight", "vmware", "vmplayer",
            "virtualboxvm", "vmconnect",
            "lanlevex.companion", "lanlevex.companion.updater"
        };

        // Engines whose executable is shared by thousands of unrelated
        // titles: emulators, Java's runtime, and Flash's standalone
        // player (ruffle is an open-source Flash emulator). The name
        // identifies the software, never the game.
        private static readonly HashSet<string> SharedHosts = new(StringComparer.OrdinalIgnoreCase)
        {
            "java", "javaw", "retroarch", "dolphin", "dolphin-emu", "dolphinwx", "pcsx2", "rpcs3",
            "yuzu", "suyu", "eden", "citron", "ryujinx", "citra", "citra-qt", "lime3ds", "azahar",
            "cemu", "xemu", "xenia", "xenia_canary", "ppssppwindows", "ppssppwindows64", "epsxe",
            "mame", "mame64", "snes9x", "snes9x-x64", "bsnes", "zsnes", "project64",
            "visualboyadvance", "visualboyadvance-m", "vbam", "mgba", "mgba-qt", "desmume", "melonds",
            "flycast", "redream", "dosbox", "dosbox-x", "scummvm", "fceux", "mesen", "shadps4", "vita3k",
            "flashplayer", "ruffle", "hd-player", "dnplayer", "memu", "nox"
        };

        // Variant builds of shared hosts named with a suffix: PCSX2-Qt,
        // DuckStation builds, DeSmuME_…, DOSBox-X and Flash player versions.
        private static readonly string[] SharedHostPrefixes = { "pcsx2-", "duckstation-", "desmume_", "dosbox-", "flashplayer_" };

        // Java launched from a Minecraft path is not treated as a shared host.
        public static bool IsSharedHost(string path)
        {
            // Matching uses the stem without extension, case-insensitively, so "JavaW.EXE" and
            // "javaw" are treated alike.
            var stem = Path.GetFileNameWithoutExtension(path);
            // The Minecraft exception applies only to stems starting with "java"; an emulator
            // under a minecraft path still counts as a shared host.
            return (SharedHosts.Contains(stem) || SharedHostPrefixes.Any(p => stem.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                   && !(stem.StartsWith("java", StringComparison.OrdinalIgnoreCase)
                        && path.Contains("minecraft", StringComparison.OrdinalIgnoreCase));
        }

        // WindowsApps package folders: Microsoft.FlightSimulator2024_1.0.60.0_x64__8wekyb3d8bbwe.
        // The thirteen-char suffix on the last segment is what marks a package; a
        // bare Microsoft.FlightSimulator2024 folder must not produce a title.
        // The title is the last dot-separated part of the first segment, with
        // spaces inserted at its CamelCase word boundaries.
        public static string StorePackageTitle(string folder)
        {
            var segments = folder.Split('_');
            // Any folder that is not a package returns "", never null, so callers can test for an
            // empty title.
            if (segments.Length < 4 || segments[^1].Length != 13 || !segments[^1].All(char.IsLetterOrDigit)) return "";
            // Only the last dot part is kept: "Microsoft.FlightSimulator2024" gives
            // "FlightSimulator2024".
            var title = segments[0].Split('.')[^1];
            var result = new StringBuilder();
            for (var i = 0; i < title.Length; i++)
            {
                // A space goes before an upper-case letter that follows a lower-case one or starts
                // a new word after an acronym: "FlightSimulator2024" becomes "Flight
                // Simulator2024" and "XMLGame" becomes "XML Game". Digits never get a space.
                if (i > 0 && char.IsUpper(title[i]) && (char.IsLower(title[i - 1]) || i + 1 < title.Length && char.IsLower(title[i + 1]))) result.Append(' ');
                result.Append(title[i]);
            }
            return result.ToString();
        }

        /// <summary>
        /// Trimming covers stems with stray whitespace; the comparison ignores case.
        /// </summary>
        public static bool IsExcluded(string executableStem) =>
            NeverGames.Contains(executableStem.Trim());

        // Titles too generic to name a game: launchers, installers,
        // engine names, build and folder names.
        private static readonly HashSet<string> GenericTitles = new(StringComparer.OrdinalIgnoreCase)
        {
            "game", "games", "launcher", "game launcher", "setup", "install", "installer",
            "client", "game client", "main", "start", "play", "engine", "application",
            "app", "win32", "win64", "x86", "x64", "bin", "binaries", "system", "release",
            "retail", "shipping", "content", "windows", "windowsapps", "program files",
            "program files (x86)", "steamapps", "xboxgames", "unity", "unity player",
            "unreal engine", "directx", "updater", "patcher", "autorun", "default",
            "common", "data"
        };

        /// <summary>
        /// An empty or whitespace title counts as generic, as does any title shorter than three
        /// characters, such as "Go".
        /// </summary>
        public static bool IsGenericTitle(string title)
        {
            var value = title.Trim();
            return value.Length < 3 || GenericTitles.Contains(value);
        }
        /// <summary>
        /// The evidence rules in one place. Returns -1 when the signals are not
        /// enough. Otherwise the focused time the candidate must still accumulate:
        ///  - 0: the Windows game list names the process, so it starts at once.
        ///  - 0: a launcher install names the game.
        ///  - 60s: fullscreen predominance, a game-file layout, or actual game
        ///    presence under a game-folder path.
        /// </summary>
        public static int RequiredFocusSeconds(CandidateSignals signals)
        {
            // A name from the Windows game list or a launcher install is enough by itself; these
            // are checked first so they override the 60-second wait.
            if (signals.WindowsGameList || signals.LauncherInstall) return 0;
            // Any one weaker signal is enough to start the wait; two or more of them still give
            // 60.
            if (signals.Fullscreen || signals.GameFiles || signals.GamesFolder) return 60;
            // -1 means not a candidate, so callers must test for it before treating the result as
            // a duration.
            return -1;
        }

        /// <summary>
        /// Whether the signals are strong enough to resolve the game in the
        /// background: the Windows game list, a launcher install, or game
        /// files inside a games folder.
        /// </summary>
        public static bool CanResolveInBackground(CandidateSignals signals) =>
            signals.WindowsGameList || signals.LauncherInstall || (signals.GameFiles && signals.GamesFolder);

        /// <summary>
        /// A directory counts as a game folder when it carries a library that
        /// game engines and middleware ship, or two archives in the formats
        /// game engines use. Only the first 400 entries are scanned.
        /// </summary>
        public static bool LooksLikeGameFolder(IEnumerable<string> fileNames)
        {
            // Archives are counted across the scan; a single .pak is not enough.
            var archives = 0;
            // The cap bounds the work on huge folders; a marker library beyond the 400th entry is
            // never seen.
            foreach (var file in fileNames.Take(400))
            {
                // Names are compared as bare file names, so paths with directories never match.
                var lower = file.ToLowerInvariant();
                if (lower is "unityplayer.dll" or "steam_api64.dll" or "physxloader.dll" or "mss32.dll"
                    or "binkw32.dll" or "binkw64.dll" or "bink2w64.dll" or "bink2w32.dll" or "fmodex64.dll"
                    or "openal32.dll" or "galaxy64.dll" or "d3dx9_43.dll" or "d3dx9_42.dll" or "steam_api.dll"
                    or "xinput1_3.dll" or "fmod.dll" or "fmod64.dll" or "fmodex.dll" or "galaxy.dll"
                    or "eossdk-win64-shipping.dll" or "gameoverlayrenderer.dll") return true;
                if (lower.EndsWith(".pak") || lower.EndsWith(".pk3") || lower.EndsWith(".vpk") || lower.EndsWith(".bsa")
                    || lower.EndsWith(".wad") || lower.EndsWith(".big") || lower.EndsWith(".mpq")
                    || lower.EndsWith(".grf") || lower.EndsWith(".epk") || lower.EndsWith(".eix")) archives++;
                // Checked after every file, so the scan stops at the second archive.
                if (archives >= 2) return true;
            }
            return false;
        }
    }
}
