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
