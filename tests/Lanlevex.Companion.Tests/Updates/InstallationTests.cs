/*
 * Tests for Installation, each built on a fresh ReleaseKit. A bootstrap install of sequence 1
 * comes first. After that, releases signed by the kit's key are verified and staged, or launch
 * state is written by hand. Together they fix which releases are accepted, how the highest
 * sequence is kept per channel, and when launch falls back to the previous version.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Lanlevex.Companion.Updates;

namespace Lanlevex.Companion.Tests.Updates;

public sealed class InstallationTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own key and folder, removed
    /// by Dispose.
    /// </summary>
    readonly ReleaseKit kit = new();

    public void Dispose() => kit.Dispose();

    [Fact]
    public void InstallsTheBootstrapPackageOnce()
    {
        var install = kit.Installed(consent: true);

        var state = install.ReadState()!;
        // Version folders are named sequence-version, here 1-1.0.0.
        Assert.Equal("1-1.0.0", state.Active);
        Assert.True(File.Exists(Path.Combine(install.VersionPath("1-1.0.0"), "Lanlevex.Companion.exe")));
        Assert.True(File.Exists(install.Launcher));
        var preferences = install.Preferences();
        Assert.True(preferences.Enabled);
        Assert.Equal(1, preferences.HighestSequence);
        var (package, manifest) = kit.Package(ReleaseKit.Manifest(2, "1.1.0"));
        // A second bootstrap into the same installation throws, even for a newer release.
        Assert.Throws<InvalidOperationException>(() => install.InstallBootstrap(package, kit.Sign(manifest), true));
    }

    [Fact]
    public void StagesAVerifiedRemoteRelease()
    {
        var install = kit.Installed();
        var (package, manifest) = kit.Package(ReleaseKit.Manifest(2, "1.1.0"));

        // Staging a verified sequence-2 release leaves an update pending and raises the highest
        // sequence from 1 to 2.
        install.Stage(package, kit.Remote(install, manifest));

        Assert.True(install.HasPendingUpdate());
        Assert.Equal(2, install.Preferences().HighestSequence);
    }

    [Fact]
    public void VerifiesTheInstalledVersionAndNoticesAChangedFile()
    {
        var install = kit.Installed();
        var state = install.ReadState()!;

        Assert.Equal("1.0.0", install.VerifyInstalled(state.Active, state).Manifest.Version);

        // One appended byte changes the file's hash, so checking the active version fails.
        File.AppendAllText(Path.Combine(install.VersionPath(state.Active), "Lanlevex.Companion.exe"), "!");
        Assert.Throws<InvalidDataException>(() => install.VerifyInstalled(state.Active, state));
    }

    [Fact]
    public void ChangingChannelKeepsEachChannelsHighestSequenceAndDropsThePendingUpdate()
    {
        var install = kit.Installed();
        var (package, manifest) = kit.Package(ReleaseKit.Manifest(5, "1.1.0"));
        install.Stage(package, kit.Remote(install, manifest));

        // An unknown channel throws. A real change returns true, drops the pending update and
        // starts the new channel at 0. Repeating it returns false, and going back to stable
        // restores 5.
        Assert.Throws<ArgumentException>(() => install.ChangeChannel("nightly"));
        Assert.True(install.ChangeChannel("beta"));
        Assert.False(install.HasPendingUpdate());
        Assert.Equal((0L, "beta"), (install.Preferences().HighestSequence, install.Preferences().Channel));
        Assert.False(install.ChangeChannel("beta"));
        Assert.True(install.ChangeChannel("stable"));
        Assert.Equal(5, install.Preferences().HighestSequence);
    }

    [Fact]
    public void LaunchFallsBackWhenTheLastUpdateNeverReportedHealthy()
    {
        var install = kit.Installed();
        var (package, manifest) = kit.Package(ReleaseKit.Manifest(2, "1.1.0"));
        var release = kit.Remote(install, manifest);
        PackageVerifier.Extract(package, install.VersionPath("2-1.1.0"), release);
        // Version 2 is marked active and awaiting health, but no health file exists for its new
        // token.
        var state = install.ReadState()! with { Active = "2-1.1.0", Previous = "1-1.0.0", AwaitingHealth = true, HealthToken = Guid.NewGuid().ToString("N") };

        var chosen = install.SelectForLaunch(state);

        // Selection falls back to 1-1.0.0, clears Previous and records sequence 2 as rejected.
        Assert.Equal(("1-1.0.0", (string?)null, 2L), (chosen.Active, chosen.Previous, chosen.RejectedSequence));
        Assert.True(install.WasRejected(release, chosen));
        File.WriteAllBytes(Path.Combine(install.Root, "active.json"), JsonSerializer.SerializeToUtf8Bytes(chosen, ReleaseProtocol.Json));
        // Once that state is saved as active.json, the rejected release can no longer be staged.
        Assert.Throws<InvalidDataException>(() => install.Stage(package, release));
    }

    [Fact]
    public void AHealthyOrUnstartedActiveVersionIsKept()
    {
        var install = kit.Installed();
        var state = install.ReadState()!;
        var token = Guid.NewGuid().ToString("N");
        // A health-<token> file in the root is what marks an awaited version as healthy.
        File.WriteAllBytes(Path.Combine(install.Root, "health-" + token), [1]);

        Assert.Equal(state, install.SelectForLaunch(state));
        var healthy = state with { AwaitingHealth = true, HealthToken = token };
        Assert.Equal(healthy, install.SelectForLaunch(healthy));
        // Awaiting health with a token that has no file makes selection throw here.
        Assert.Throws<InvalidDataException>(() => install.SelectForLaunch(state with { AwaitingHealth = true, HealthToken = Guid.NewGuid().ToString("N") }));
    }

    [Fact]
    public void RefusesTamperedOrForeignSignatures()
    {
        var install = kit.Installed();
        var manifest = ReleaseKit.Manifest(2, "1.1.0");
        var envelope = JsonSerializer.Deserialize<ReleaseEnvelope>(kit.Sign(manifest), ReleaseProtocol.Json)!;
        var changed = JsonSerializer.SerializeToUtf8Bytes(manifest with { Sequence = 99 }, ReleaseProtocol.Json);
        // The payload is swapped for one with sequence 99 while the old signature stays, so the
        // two no longer match.
        var tampered = JsonSerializer.SerializeToUtf8Bytes(envelope with { Payload = Convert.ToBase64String(changed) }, ReleaseProtocol.Json);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.Throws<CryptographicException>(() => install.VerifyRemote(tampered, "stable"));
        Assert.Throws<CryptographicException>(() => install.VerifyRemote(kit.Sign(manifest, stranger), "stable"));
        // Verify called without the kit's public key refuses the kit's signature.
        Assert.Throws<CryptographicException>(() => ReleaseProtocol.Verify(kit.Sign(manifest), "stable", false, true));
        // Broken JSON surfaces as a JsonException or a subclass, while a literal null is refused
        // as invalid data.
        Assert.ThrowsAny<JsonException>(() => install.VerifyRemote("{"u8.ToArray(), "stable"));
        Assert.Throws<InvalidDataException>(() => install.VerifyRemote("null"u8.ToArray(), "stable"));
    }

    [Fact]
    public void RefusesAnotherChannelALocalBuildAndAnExpiredFeed()
    {
        var install = kit.Installed();
        var manifest = ReleaseKit.Manifest(2, "1.1.0");
        var expired = manifest with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) };

        Assert.Throws<InvalidDataException>(() => install.VerifyRemote(kit.Sign(manifest), "beta"));
        Assert.Throws<InvalidDataException>(() => install.VerifyRemote(kit.Sign(manifest with { LocalOnly = true }), "stable"));
        Assert.Throws<InvalidDataException>(() => install.VerifyRemote(kit.Sign(expired), "stable"));
        // Another channel, a LocalOnly manifest and an expired one are refused. The same expired
        // envelope still passes ReleaseProtocol.Verify when called with these flags and the kit's
        // key.
        Assert.Equal(2, ReleaseProtocol.Verify(kit.Sign(expired), "stable", true, false, kit.PublicKey).Manifest.Sequence);
    }

    [Fact]
    public void RefusesAStaleOrConflictingSequence()
    {
        var install = kit.Installed();
        var (package, manifest) = kit.Package(ReleaseKit.Manifest(3, "1.2.0"));
        install.Stage(package, kit.Remote(install, manifest));
        var (older, olderManifest) = kit.Package(ReleaseKit.Manifest(2, "1.1.0"));
        var (rival, rivalManifest) = kit.Package(ReleaseKit.Manifest(3, "1.2.1"));

        // After sequence 3 is staged, an older sequence and a different release reusing 3 are both
        // refused.
        Assert.Throws<InvalidDataException>(() => install.Stage(older, kit.Remote(install, olderManifest)));
        Assert.Throws<InvalidDataException>(() => install.Stage(rival, kit.Remote(install, rivalManifest)));
    }

    [Fact]
    public void RefusesAPackageWhoseHashDiffers()
    {
        var install = kit.Installed();
        var (package, manifest) = kit.Package(ReleaseKit.Manifest(2, "1.1.0"));
        var (other, _) = kit.Package(ReleaseKit.Manifest(2, "9.9.9"));

        // The 9.9.9 package's files differ, so its hash is not the one in the 1.1.0 manifest. The
        // failed stage leaves no update pending and the highest sequence at 1.
        Assert.Throws<InvalidDataException>(() => install.Stage(other, kit.Remote(install, manifest)));
        Assert.False(install.HasPendingUpdate());
        Assert.Equal(1, install.Preferences().HighestSequence);
    }
}
