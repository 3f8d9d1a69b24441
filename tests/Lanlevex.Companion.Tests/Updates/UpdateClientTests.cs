/*
 * Tests UpdateClient against an in-memory HTTP handler, so each check reads a signed manifest and
 * package published by ReleaseKit instead of the network. The constructor gives each test a fresh
 * kit and installation, and Dispose releases the kit afterwards. Publish registers the signed
 * manifest at the channel's feed address and the package body at its URL before a client is
 * created. The tests then inspect both the client and the installation to confirm what was staged,
 * skipped or cleared.
 */
using System.Net;
using Lanlevex.Companion.Updates;

namespace Lanlevex.Companion.Tests.Updates;

public sealed class UpdateClientTests : IDisposable
{
    /// <summary>Serves fixed bodies by address and records what was asked for.</summary>
    sealed class Feed : HttpMessageHandler
    {
        /// <summary>
        /// Keyed by the full request URI string, so a body is served only when the client asks for
        /// exactly the address Publish stored.
        /// </summary>
        public readonly Dictionary<string, byte[]> Bodies = [];
        public readonly List<string> Requested = [];
        public readonly List<SynchronizationContext?> Contexts = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var address = request.RequestUri!.ToString();
            Requested.Add(address);
            // Records the synchronization context current at each send, which lets the
            // manual-check test show the caller's context was not used.
            Contexts.Add(SynchronizationContext.Current);
            // Any unregistered address gets a 404, which the missing-package case expects to
            // surface as an IOException.
            return Task.FromResult(Bodies.TryGetValue(address, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    readonly ReleaseKit kit = new();
    readonly Feed feed = new();
    readonly Installation install;

    public UpdateClientTests() => install = kit.Installed();

    public void Dispose() => kit.Dispose();

    ReleaseManifest Publish(ReleaseManifest manifest, byte[]? packageBody = null)
    {
        // The signed manifest carries the PackageUrl, PackageSize and Channel the feed entries are
        // keyed by, and it is what Publish returns so tests can refer to its package address.
        var (package, signed) = kit.Package(manifest);
        feed.Bodies[ReleaseProtocol.Feed(signed.Channel).ToString()] = kit.Sign(signed);
        // A caller-supplied packageBody replaces the real package bytes, letting a test serve a
        // corrupt download.
        feed.Bodies[signed.PackageUrl] = packageBody ?? File.ReadAllBytes(package);
        return signed;
    }

    [Fact]
    public async Task AManualCheckStagesANewRelease()
    {
        Publish(ReleaseKit.Manifest(2, "1.1.0"));
        var client = new UpdateClient(install, feed);
        string? raised = null;
        client.StatusChanged += status => raised = status;
        Assert.Equal("", client.Status);

        // The caller's context (the window's, in the app) must not run the check.
        var previous = SynchronizationContext.Current;
        var caller = new SynchronizationContext();
        // The caller's context is set only while CheckManuallyAsync starts and is restored before
        // the await, so only the synchronous start of the check could capture it.
        SynchronizationContext.SetSynchronizationContext(caller);
        var check = client.CheckManuallyAsync(CancellationToken.None);
        SynchronizationContext.SetSynchronizationContext(previous);
        await check;

        Assert.DoesNotContain(caller, feed.Contexts);
        Assert.True(client.UpdateReady);
        Assert.True(install.HasPendingUpdate());
        Assert.Equal(client.Status, raised);
        Assert.Contains("1.1.0", client.Status);
        // LastAttempt must have been written during this check, within the last minute.
        Assert.True(DateTimeOffset.UtcNow - install.Preferences().LastAttempt < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task TheActiveVersionIsNotDownloadedAgain()
    {
        // Publishing sequence 1 as version 1.0.0 matches the installed release, so the client must
        // stop before fetching the package.
        var active = Publish(ReleaseKit.Manifest(1, "1.0.0"));
        var client = new UpdateClient(install, feed);

        await client.CheckManuallyAsync(CancellationToken.None);

        Assert.DoesNotContain(active.PackageUrl, feed.Requested);
        Assert.False(client.UpdateReady);
        Assert.Equal("Companion is up to date.", client.Status);
    }

    [Fact]
    public async Task RejectedAndOutOfRolloutReleasesAreSkipped()
    {
        // With Rollout set to 0 this installation falls outside the rollout, so its package must
        // not be requested.
        var unrolled = Publish(ReleaseKit.Manifest(2, "1.1.0") with { Rollout = 0 });
        var client = new UpdateClient(install, feed);
        await client.CheckManuallyAsync(CancellationToken.None);
        Assert.DoesNotContain(unrolled.PackageUrl, feed.Requested);

        // Marking sequence 3 as rejected on the stable channel makes the next release, sequence 3,
        // skipped even though it is newer.
        File.WriteAllText(Path.Combine(install.Root, "channel-revisions.json"), """{"stableRejected":3}""");
        var rejected = Publish(ReleaseKit.Manifest(3, "1.2.0"));
        await client.CheckManuallyAsync(CancellationToken.None);
        Assert.DoesNotContain(rejected.PackageUrl, feed.Requested);
        Assert.False(install.HasPendingUpdate());
    }

    [Fact]
    public async Task APackageThatFailsItsHashOrSizeIsNotStaged()
    {
        var manifest = Publish(ReleaseKit.Manifest(2, "1.1.0"));
        // A zero-filled body of the right size fails verification; next a body one byte too long
        // fails, and finally removing the body yields a 404.
        feed.Bodies[manifest.PackageUrl] = new byte[manifest.PackageSize];
        var client = new UpdateClient(install, feed);

        await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckManuallyAsync(CancellationToken.None));
        feed.Bodies[manifest.PackageUrl] = new byte[manifest.PackageSize + 1];
        await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckManuallyAsync(CancellationToken.None));
        feed.Bodies.Remove(manifest.PackageUrl);
        await Assert.ThrowsAsync<IOException>(() => client.CheckManuallyAsync(CancellationToken.None));

        Assert.False(client.UpdateReady);
        Assert.False(install.HasPendingUpdate());
        // After all three failures HighestSequence is still 1, so a failed download does not
        // advance the recorded sequence.
        Assert.Equal(1, install.Preferences().HighestSequence);
    }

    [Fact]
    public async Task AChannelChangeClearsTheStagedUpdate()
    {
        Publish(ReleaseKit.Manifest(2, "1.1.0"));
        var client = new UpdateClient(install, feed);
        await client.CheckManuallyAsync(CancellationToken.None);

        // Switching to beta after staging must discard the staged release, leaving
        // RestartToInstall nothing to install.
        await client.ChangeChannelAsync("beta", CancellationToken.None);

        Assert.Equal("beta", client.Channel);
        Assert.False(client.UpdateReady);
        Assert.False(install.HasPendingUpdate());
        Assert.False(client.RestartToInstall());
    }
}
