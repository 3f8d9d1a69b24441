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
