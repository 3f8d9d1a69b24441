/*
 * Signs release manifests with a throwaway P-256 key and writes matching zip packages into a
 * temporary folder, so Installation can be run end to end. Manifest gives an unsigned manifest.
 * Package writes the zip and returns the manifest with size and hashes filled in. Sign wraps it in
 * an envelope. Installed and Remote chain these into a bootstrap install or a verified remote
 * release.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanlevex.Companion.Updates;

namespace Lanlevex.Companion.Tests.Updates;

/// <summary>A temporary folder and a test signing key that builds signed releases and packages.</summary>
internal sealed class ReleaseKit : IDisposable
{
    public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public readonly string Folder = Directory.CreateTempSubdirectory("lanlevex-test-").FullName;

    /// <summary>
    /// Installation receives this SubjectPublicKeyInfo export to check release signatures.
    /// </summary>
    public byte[] PublicKey => Key.ExportSubjectPublicKeyInfo();
    public string Root => Path.Combine(Folder, "install");
    /// <summary>
    /// The callback ignores both of its arguments.
    /// </summary>
    public Installation Installation() => new(Root, PublicKey, (_, _) => { });

    /// <summary>
    /// Package replaces the size, package hash and file list given here.
    /// </summary>
    public static ReleaseManifest Manifest(long sequence, string version, string channel = "stable") =>
        new(1, "companion", "windows-x64", channel, sequence, version, DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddDays(30), 100, $"https://downloads.example/{sequence}.zip", 0, "", [], 1, 1, "");

    /// <summary>Writes a package whose two programs differ by version, and fills its size and hashes in.</summary>
    public (string Package, ReleaseManifest Manifest) Package(ReleaseManifest manifest)
    {
        var package = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".zip");
        var files = new List<ReleaseFile>();
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "Lanlevex.Companion.exe", "Lanlevex.Companion.Updater.exe" })
            {
                // The content includes version and channel, so packages for different versions
                // hash differently.
                var content = Encoding.UTF8.GetBytes(name + " " + manifest.Version + " " + manifest.Channel);
                using (var entry = zip.CreateEntry(name).Open()) entry.Write(content);
                files.Add(new(name, content.Length, Convert.ToHexStringLower(SHA256.HashData(content))));
            }
        }
        // This runs after the zip is disposed, so size and hash come from the complete file.
        return (package, manifest with
        {
            PackageSize = new FileInfo(package).Length, PackageSha256 = ReleaseProtocol.HashFile(package), Files = [.. files]
        });
    }

    public byte[] Sign(ReleaseManifest manifest, ECDsa? key = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest, ReleaseProtocol.Json);
        // Release envelopes carry a DER-encoded ECDSA signature over the exact JSON payload bytes,
        // both in Base64.
        var signature = (key ?? Key).SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.SerializeToUtf8Bytes(new ReleaseEnvelope(Convert.ToBase64String(payload), Convert.ToBase64String(signature)), ReleaseProtocol.Json);
    }

    /// <summary>Installs the given release as the bootstrap and returns the installation.</summary>
    public Installation Installed(long sequence = 1, string version = "1.0.0", string channel = "stable", bool consent = true)
    {
        var install = Installation();
        var (package, manifest) = Package(Manifest(sequence, version, channel));
        install.InstallBootstrap(package, Sign(manifest), consent);
        return install;
    }

    /// <summary>
    /// Verifies against the manifest's own channel.
    /// </summary>
    public VerifiedRelease Remote(Installation install, ReleaseManifest manifest) => install.VerifyRemote(Sign(manifest), manifest.Channel);

    public void Dispose()
    {
        Key.Dispose();
        // Deletes the whole temporary folder, including the installation root.
        Directory.Delete(Folder, true);
    }
}
