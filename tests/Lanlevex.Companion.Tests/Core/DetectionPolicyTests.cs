/*
 * Tests for DetectionPolicy's static checks: excluded names and shared hosts, titles from store
 * package folders, focus time chosen from five signal flags, game-folder recognition, and carrying
 * an ignore rule to a moved executable.
 */
using Lanlevex.Companion.Core;

namespace Lanlevex.Companion.Tests.Core;

// Paths use "/" so that System.IO reads their file names on Linux as Windows does.

public sealed class DetectionPolicyTests
{
    [Fact]
    public void ExcludedProgramsAndSharedHostsAreNeverGamesByName()
    {
        // Spaces around the name do not stop the match.
        Assert.True(DetectionPolicy.IsExcluded(" Chrome "));
        Assert.False(DetectionPolicy.IsExcluded("spacetrek"));
        // File names match whatever their case. javaw.exe under a .minecraft runtime folder is not
        // a host, while dolphin.exe stays one even under a folder named minecraft.
        Assert.True(DetectionPolicy.IsSharedHost("C:/Emulators/RetroArch.EXE"));
        Assert.True(DetectionPolicy.IsSharedHost("C:/Emulators/pcsx2-qt.exe"));
        Assert.True(DetectionPolicy.IsSharedHost("C:/Java/bin/javaw.exe"));
        Assert.False(DetectionPolicy.IsSharedHost("C:/Users/me/AppData/Roaming/.minecraft/runtime/javaw.exe"));
        Assert.True(DetectionPolicy.IsSharedHost("C:/minecraft/tools/dolphin.exe"));
    }

    [Fact]
    public void StorePackageFoldersGiveATitle()
    {
        // The publisher prefix and everything from the first underscore are dropped, and words are
        // split so that FlightSimulator2024 gives "Flight Simulator2024" and XMLGame gives "XML
        // Game". A name with no underscore part gives "".
        Assert.Equal("Flight Simulator2024", DetectionPolicy.StorePackageTitle("Microsoft.FlightSimulator2024_1.0.60.0_x64__8wekyb3d8bbwe"));
        Assert.Equal("XML Game", DetectionPolicy.StorePackageTitle("Contoso.XMLGame_2.0.0.0_x64__abcdefghjkmnp"));
        Assert.Equal("", DetectionPolicy.StorePackageTitle("Microsoft.FlightSimulator2024"));
    }

    [Fact]
    public void SignalsDecideTheFocusNeededAndBackgroundResolving()
    {
        // Either of the first two flags gives 0 seconds, the fifth alone gives 60, and none gives
        // -1. Background resolving is allowed with the fourth and fifth flags set, but not with
        // the third and fourth.
        Assert.Equal(0, DetectionPolicy.RequiredFocusSeconds(new(true, false, true, false, false)));
        Assert.Equal(0, DetectionPolicy.RequiredFocusSeconds(new(false, true, false, false, false)));
        Assert.Equal(60, DetectionPolicy.RequiredFocusSeconds(new(false, false, false, false, true)));
        Assert.Equal(-1, DetectionPolicy.RequiredFocusSeconds(new(false, false, false, false, false)));
        Assert.True(DetectionPolicy.CanResolveInBackground(new(false, false, false, true, true)));
        Assert.False(DetectionPolicy.CanResolveInBackground(new(false, false, true, true, false)));
    }

    [Fact]
    public void GameFoldersAreRecognisedByEngineLibrariesOrTwoArchives()
    {
        // One engine library is enough, whatever its case, while archives need two. A folder of
        // 401 files is refused even though it holds the library.
        Assert.True(DetectionPolicy.LooksLikeGameFolder(["readme.txt", "UnityPlayer.dll"]));
        Assert.False(DetectionPolicy.LooksLikeGameFolder(["data.pak", "readme.txt"]));
        Assert.True(DetectionPolicy.LooksLikeGameFolder(["data.pak", "maps.PK3"]));
        Assert.False(DetectionPolicy.LooksLikeGameFolder(Enumerable.Range(0, 400).Select(i => $"{i}.txt").Append("unityplayer.dll")));
    }

    [Fact]
    public void AnIgnoreRuleFollowsTheSameApplicationToANewFolder()
    {
        var details = new ExeDetails("tool.exe", "Capture Studio", "Acme  Inc ");
        var ignored = new TrackingRule("C:/Old/tool.exe", "", "", Blocked: true, Details: details);

        // The identity COMPANY|PRODUCT|EXE is compared after case and spacing are normalised. A
        // different company, exe or product, or a rule that does not block, gives null. A blocked
        // rule without stored details still moves.
        var moved = ignored.ReidentifyIgnoredApp("D:/New/TOOL.exe", details with { Company = "ACME INC" })!;

        Assert.Equal(("D:/New/TOOL.exe", "ACME INC|CAPTURE STUDIO|TOOL.EXE"), (moved.Path, moved.Identity));
        Assert.True(moved.BlocksIdentity(AppIdentity.From(details)));
        Assert.Null(ignored.ReidentifyIgnoredApp("D:/New/tool.exe", details with { Company = "Other" }));
        Assert.Null(ignored.ReidentifyIgnoredApp("D:/New/other.exe", details with { Exe = "other.exe" }));
        Assert.Null(ignored.ReidentifyIgnoredApp("D:/New/tool.exe", details with { Product = "Launcher" }));
        Assert.Null((ignored with { Blocked = false, GameId = "1" }).ReidentifyIgnoredApp("D:/New/tool.exe", details));
        Assert.NotNull((ignored with { Details = null! }).ReidentifyIgnoredApp("D:/New/tool.exe", details));
    }
}
