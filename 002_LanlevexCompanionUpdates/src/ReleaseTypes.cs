/*
 * Sealed positional records carry release data: a manifest with per-file entries, a
 * payload-and-signature envelope, and a manifest joined with envelope bytes and a digest.
 */
using System;

namespace Lanlevex.Companion.Updates;
public sealed record ReleaseFile(string Name,long Size,string Sha256);
/// <summary>
/// Generated record equality compares Files by array reference, not by contents.
/// </summary>
public sealed record ReleaseManifest(int Schema,string Product,string Platform,string Channel,long Sequence,string Version,DateTimeOffset PublishedAt,DateTimeOffset ExpiresAt,int Rollout,string PackageUrl,long PackageSize,string PackageSha256,ReleaseFile[] Files,int JournalVersion,int ProtocolVersion,string AuthenticodeSha256,bool LocalOnly=false);
public sealed record ReleaseEnvelope(string Payload,string Signature);
public sealed record VerifiedRelease(ReleaseManifest Manifest,byte[] Envelope,string Digest);
