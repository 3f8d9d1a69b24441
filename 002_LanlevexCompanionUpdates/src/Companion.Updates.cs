using System;
using System.Formats.Asn1;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Path = System.IO.Path;

namespace Lanlevex.Companion.Updates;

/// <summary>Update settings for this installation and the highest release it has accepted.</summary>
public sealed record UpdatePreferences(
	bool Enabled,
	string Channel,
	string InstallationId,
	long HighestSequence,
	string HighestDigest,
	DateTimeOffset LastAttempt);

/// <summary>The active and previous installs, plus any pending health check.</summary>
public sealed record InstallState(
	string Active,
	string Previous,
	long BootstrapSequence,
	bool AwaitingHealth,
	string HealthToken,
	long RejectedSequence = 0);

/// <summary>One channel head: its sequence and digest.</summary>
internal sealed record ChannelRevision(long Sequence, string Digest);

/// <summary>Both channel heads and the recorded rejections, fetched together.</summary>
internal sealed record ChannelRevisions(
	ChannelRevision Stable = null,
	ChannelRevision Beta = null,
	long StableRejected = 0,
	long BetaRejected = 0,
	long LegacyRejected = 0,
	long RecordedRejection = 0);

/// <summary>The signed release format: JSON options, hashing, the channel feeds and signature checks.</summary>
public static class ReleaseProtocol
{
	/// <summary>
	/// The publisher's release-signing public key (SubjectPublicKeyInfo, base64). It is not part of
	/// this code; while it is empty, only a key handed in by the caller can verify a release.
	/// </summary>
	private const string PublisherKey = "";

	public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

	public static T Decode<T>(byte[] json) => JsonSerializer.Deserialize<T>(json, Json) ?? throw new InvalidDataException("Empty release data.");

	public static string HashFile(string path)
	{
		using var stream = File.OpenRead(path);
		return Convert.ToHexStringLower(SHA256.HashData(stream));
	}

	public static Uri Feed(string channel) => channel is "stable" or "beta"
		? new($"https://functions.example/desktopRelease/{channel}.json")
		: throw new ArgumentException("Unknown update channel.", nameof(channel));

	/// <summary>
	/// Checks the ECDSA P-256/SHA-256 signature over the payload before the manifest is read, then
	/// refuses another channel, a local-only build unless allowed, and an expired manifest when it
	/// was just fetched.
	/// </summary>
	public static VerifiedRelease Verify(byte[] envelope, string channel, bool allowLocal, bool packageVerified, byte[]? verificationKey = null)
	{
		var key = verificationKey ?? (PublisherKey == "" ? throw new CryptographicException("No release-signing key is available.") : Convert.FromBase64String(PublisherKey));
		var signed = Decode<ReleaseEnvelope>(envelope);
		var payload = Convert.FromBase64String(signed.Payload ?? throw new InvalidDataException("Missing release payload."));
		var signature = Convert.FromBase64String(signed.Signature ?? throw new InvalidDataException("Missing release signature."));
		using (var ecdsa = ECDsa.Create())
		{
			ecdsa.ImportSubjectPublicKeyInfo(key, out _);
			if (ecdsa.KeySize != 256 || !ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
				throw new CryptographicException("Release signature is not valid.");
		}
		var manifest = Decode<ReleaseManifest>(payload);
		if (manifest.Channel != channel) throw new InvalidDataException("Release is for another channel.");
		if (manifest.LocalOnly && !allowLocal) throw new InvalidDataException("Local builds cannot be remote updates.");
		if (packageVerified && manifest.ExpiresAt <= DateTimeOffset.UtcNow) throw new InvalidDataException("Release metadata has expired.");
		return new(manifest, envelope, Convert.ToHexStringLower(SHA256.HashData(envelope)));
	}
}

/// <summary>
/// The companion's side of updating: checks the channel's signed feed, downloads and stages a
/// verified release, and hands it to the updater when the app quits or restarts.
/// </summary>
public sealed class UpdateClient : IDisposable
{
	private const int MetadataLimit = 65536;
	private const string ReadyStatus = "An update is ready. Restart Companion to install it.";
	private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(1);
	private static readonly TimeSpan LoopInterval = TimeSpan.FromHours(1);
	private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
	private readonly Installation install;
	private readonly HttpClient http;
	private readonly CancellationTokenSource stop = new();
	private readonly SemaphoreSlim gate = new(1, 1);
	private Task? loop;

	public event Action<string>? StatusChanged;
	public string Status { get; private set; }
	public bool UpdateReady { get; private set; }
	public bool Enabled { get; private set; }
	public string Channel { get; private set; } = "stable";
	public bool Managed => install.IsManaged();

	public UpdateClient() : this(new Installation(), new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { }

	internal UpdateClient(Installation install, HttpMessageHandler handler)
	{
		this.install = install;
		http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
		Refresh();
		Status = UpdateReady ? ReadyStatus : "";
	}

	/// <summary>Starts the background loop that checks while automatic updates are on.</summary>
	public void Start() => loop ??= Task.Run(() => LoopAsync(stop.Token));

	private async Task LoopAsync(CancellationToken token)
	{
		try
		{
			await Task.Delay(FirstCheckDelay, token);
			while (true)
			{
				try
				{
					var preferences = install.Preferences();
					if (preferences.Enabled && Managed && DateTimeOffset.UtcNow - preferences.LastAttempt >= CheckInterval) await CheckAsync(token);
				}
				catch (Exception error) when (Installation.Expected(error))
				{
					SetStatus("Couldn't check for updates. Companion will try again later.");
				}
				await Task.Delay(LoopInterval, token);
			}
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested) { }
	}

	/// <summary>Checks at once, whether or not automatic updates are on, away from the caller's thread.</summary>
	public async Task CheckManuallyAsync(CancellationToken token)
	{
		using var both = CancellationTokenSource.CreateLinkedTokenSource(token, stop.Token);
		await Task.Run(() => CheckAsync(both.Token), both.Token);
	}

	private async Task CheckAsync(CancellationToken token)
	{
		await gate.WaitAsync(token);
		try
		{
			UpdatePreferences preferences;
			using (install.Lock())
			{
				preferences = install.Preferences();
				install.Preferences(preferences with { LastAttempt = DateTimeOffset.UtcNow });
			}
			var release = install.VerifyRemote(await DownloadAsync(ReleaseProtocol.Feed(preferences.Channel), MetadataLimit, null, token), preferences.Channel);
			var state = install.ReadState() ?? throw new InvalidOperationException("Companion is not installed.");
			if (state.Active == Installation.Id(release) || (install.HasPendingUpdate() && preferences.HighestDigest == release.Digest)
				|| install.WasRejected(release, state) || Installation.IsOlderChannelBuild(release, install.VerifyInstalled(state.Active, state))
				|| !InRollout(release.Manifest.Rollout, preferences.InstallationId))
			{
				Refresh();
				SetStatus(UpdateReady ? ReadyStatus : "Companion is up to date.");
				return;
			}
			var package = Path.Combine(Path.GetTempPath(), "Lanlevex-update-" + Guid.NewGuid().ToString("N") + ".zip");
			try
			{
				await DownloadAsync(new Uri(release.Manifest.PackageUrl), release.Manifest.PackageSize, package, token);
				install.Stage(package, release);
			}
			finally
			{
				if (File.Exists(package)) File.Delete(package);
			}
			Refresh();
			SetStatus($"Version {release.Manifest.Version} is ready. Restart Companion to install it.");
		}
		finally
		{
			gate.Release();
		}
	}

	/// <summary>
	/// Reads at most limit bytes, into memory or into a new file; an HTTP failure becomes an
	/// IOException.
	/// </summary>
	private async Task<byte[]> DownloadAsync(Uri address, long limit, string? file, CancellationToken token)
	{
		try
		{
			using var response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, token);
			if (!response.IsSuccessStatusCode) throw new IOException($"The update server answered {(int)response.StatusCode}.");
			await using var input = await response.Content.ReadAsStreamAsync(token);
			await using Stream output = file is null ? new MemoryStream() : new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
			var buffer = new byte[65536];
			long total = 0;
			int read;
			while ((read = await input.ReadAsync(buffer, token)) > 0)
			{
				total += read;
				if (total > limit) throw new InvalidDataException("The download exceeds its signed size.");
				await output.WriteAsync(buffer.AsMemory(0, read), token);
			}
			return output is MemoryStream memory ? memory.ToArray() : [];
		}
		catch (HttpRequestException error)
		{
			throw new IOException("The update server could not be reached.", error);
		}
		catch (OperationCanceledException error) when (!token.IsCancellationRequested)
		{
			throw new IOException("The update server did not answer in time.", error);
		}
	}

	/// <summary>Each installation falls in a fixed bucket from 0 to 99, taken from its id.</summary>
	private static bool InRollout(int rollout, string installationId) =>
		BitConverter.ToUInt32(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(installationId ?? ""))) % 100 < rollout;

	public void SetEnabled(bool value)
	{
		using (install.Lock()) install.Preferences(install.Preferences() with { Enabled = value });
		Enabled = value;
	}

	public async Task ChangeChannelAsync(string channel, CancellationToken token)
	{
		await gate.WaitAsync(token);
		try
		{
			await Task.Run(() => install.ChangeChannel(channel), token);
			Refresh();
			SetStatus(UpdateReady ? ReadyStatus : "Checking the " + Channel + " channel…");
		}
		finally
		{
			gate.Release();
		}
	}

	/// <summary>Starts the updater to install the staged update and relaunch; false when none applies.</summary>
	public bool RestartToInstall()
	{
		Refresh();
		return UpdateReady && install.StartExitHelper(restart: true);
	}

	private void Refresh()
	{
		var preferences = install.Preferences();
		Enabled = preferences.Enabled;
		Channel = preferences.Channel;
		try
		{
			UpdateReady = install.HasPendingUpdate() && install.PendingDigestForRestart().Length > 0;
		}
		catch (Exception error) when (Installation.Expected(error))
		{
			UpdateReady = false;
		}
	}

	private void SetStatus(string status)
	{
		Status = status;
		StatusChanged?.Invoke(status);
	}

	/// <summary>
	/// Stops the loop and, as the installer's consent promises, lets the updater install a staged
	/// update once Companion has quit.
	/// </summary>
	public void Dispose()
	{
		stop.Cancel();
		try
		{
			install.StartExitHelper();
		}
		catch (Exception error) when (Installation.Expected(error)) { }
		http.Dispose();
	}
}
