/*
 * Keeps a per-user install of versioned app builds under one root folder. It verifies signed
 * release envelopes, extracts packages into versions/<sequence>-<version> folders, stages pending
 * updates, switches the active build and rolls back a build that never confirmed its health. State
 * lives in active.json, preferences.json, channel-revisions.json and the pending folder. Each
 * Installation method that changes state holds the exclusive install.lock stream and writes
 * through AtomicFile. The usual path is Stage, then ApplyPending (only while the running-app mutex
 * is free), then Launch, which hands the new build a health token that Acknowledge turns into a
 * marker file. PackageVerifier checks archives and installed files, and Authenticode checks
 * executable signatures through WinVerifyTrust.
 */
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lanlevex.Companion.Updates;

public sealed partial class Installation
{ private const string ChannelRevisionsFile = "channel-revisions.json";
  public static string DefaultRoot { get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanlevex", "CompanionApp"); }
  public static string ShortcutRoot { get => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
  public static string StartMenuRoot { get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Lanlevex Companion"); }
  public string Root { get; }
  public string Launcher => Path.Combine(Root, "Lanlevex.Companion.Updater.exe");
  private string StatePath => Path.Combine(Root, "active.json");
  public string Pending => Path.Combine(Root, "pending");
  /// <summary>
  /// The root is normalized to a full path, and the constructor throws IOException if any existing
  /// ancestor is a reparse point.
  /// </summary>
  public Installation(string? root = null) { Root = Path.GetFullPath(root ?? DefaultRoot); RequireSafePath(Root); }
  private readonly byte[] verificationKey; private readonly Action<string, string> verifySigner;
  /// <summary>
  /// This constructor supplies the key that Verify passes to ReleaseProtocol and a signer check
  /// that replaces Authenticode.Verify. The public constructor leaves both null, so VerifyFiles
  /// falls back to Authenticode.
  /// </summary>
  internal Installation(string root, byte[] verificationKey, Action<string, string> verifySigner) : this(root) { this.verificationKey = verificationKey; this.verifySigner = verifySigner; }
  /// <summary>
  /// Installed copies are verified with local true and fresh false; remote and pending envelopes
  /// use the defaults.
  /// </summary>
  private VerifiedRelease Verify(byte[] bytes, string channel, bool local = false, bool fresh = true) => ReleaseProtocol.Verify(bytes, channel, local, fresh, verificationKey);
  internal VerifiedRelease VerifyRemote(byte[] bytes, string channel) => Verify(bytes, channel);
  /// <summary>
  /// Walks from the path up to the drive root. Folders that don't exist yet are skipped, so it can
  /// run before the folder is created, but it only reflects the disk at the moment of the call.
  /// </summary>
  public static void RequireSafePath(string path) { for (var d = new DirectoryInfo(Path.GetFullPath(path)); d != null; d = d.Parent) if (d.Exists && (d.Attributes&FileAttributes.ReparsePoint) != 0) throw new IOException("Installation paths cannot contain links."); }
  /// <summary>
  /// The id must look like "42-1.3.0". This rejects separators and ".." before the id is combined
  /// into a path.
  /// </summary>
  public string VersionPath(string id) { if (!IdPattern().IsMatch(id)) throw new InvalidDataException("Invalid installed version."); var path = Path.Combine(Root,"versions",id); RequireSafePath(path); return path; }
  /// <summary>
  /// True only when the executable path equals the app executable inside the active version folder,
  /// compared ignoring case. Missing state or any expected failure gives false.
  /// </summary>
  public bool IsManaged(string? executable = null) { try { var state=ReadState(); return state is not null && string.Equals(Path.GetFullPath(executable ?? Environment.ProcessPath!), Path.Combine(VersionPath(state.Active),"Lanlevex.Companion.exe"), StringComparison.OrdinalIgnoreCase); } catch(Exception ex) when(Expected(ex)) { return false; } }
  /// <summary>
  /// Filter for the catch clauses in this class; exceptions not listed here propagate.
  /// </summary>
  public static bool Expected(Exception e) => e is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or JsonException or FormatException or ArgumentException or InvalidOperationException or OverflowException or System.ComponentModel.Win32Exception;
  public InstallState? ReadState() => File.Exists(StatePath) ? Read<InstallState>(StatePath) : null;
  /// <summary>
  /// With no preferences file, the defaults are: updates disabled, stable channel, sequence 0 and
  /// no digest. The random id is new on every call until the defaults are written.
  /// </summary>
  public UpdatePreferences Preferences() => File.Exists(Path.Combine(Root, "preferences.json")) ? Read<UpdatePreferences>(Path.Combine(Root, "preferences.json")) : new(false, "stable", Guid.NewGuid().ToString("N"), 0, null, DateTimeOffset.MinValue);
  public void Preferences(UpdatePreferences value) { Directory.CreateDirectory(Root); RequireSafePath(Root); Write("preferences.json", value); }
  /// <summary>
  /// FileShare.None makes a second open fail with IOException instead of waiting. Methods that hold
  /// this lock call only helpers that don't take it, because a nested open in the same process
  /// would also fail. The caller must dispose the stream to release the lock.
  /// </summary>
  public FileStream Lock() { Directory.CreateDirectory(Root); RequireSafePath(Root); return new(Path.Combine(Root,"install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
  /// <summary>
  /// The result of Feed is discarded, and the call runs before any state changes. The old channel's
  /// high-water mark is saved into its slot, and any channel other than "stable" uses the Beta
  /// slot. Pending files are deleted, and the new channel's saved mark is restored, or 0 and null
  /// if none was saved. Example: on stable at 40 with beta saved at 12, switching to beta stores
  /// stable=40 and sets the sequence to 12; switching back restores 40.
  /// </summary>
  internal bool ChangeChannel(string channel) { _=ReleaseProtocol.Feed(channel); using(Lock()) { var previous = Preferences(); if(previous.Channel == channel) return false; var revisions=ReadChannelRevisions(); var oldRevision=new ChannelRevision(previous.HighestSequence,previous.HighestDigest); var nextRevision=channel=="stable"?revisions.Stable:revisions.Beta; Write(ChannelRevisionsFile,previous.Channel=="stable"?revisions with{Stable=oldRevision}:revisions with{Beta=oldRevision}); if(Directory.Exists(Pending)) { RequireSafePath(Pending); File.Delete(Path.Combine(Pending,"release.json")); File.Delete(Path.Combine(Pending,"package.zip")); }Preferences(previous with{Channel=channel,HighestSequence=nextRevision?.Sequence??0,HighestDigest=nextRevision?.Digest,LastAttempt=DateTimeOffset.MinValue}); return true; } }
  public bool HasPendingUpdate() => File.Exists(Path.Combine(Pending,"release.json")) && File.Exists(Path.Combine(Pending,"package.zip"));
  private ChannelRevisions ReadChannelRevisions() { var path=Path.Combine(Root,ChannelRevisionsFile); return File.Exists(path)?Read<ChannelRevisions>(path):new(null,null,0,0,0,0); }
  /// <summary>
  /// A release is rejected when its sequence is at or below the larger of its channel's rejected
  /// sequence and a legacy value. state.RejectedSequence counts only while it exceeds
  /// RecordedRejection, which means it hasn't been migrated yet. Example: StableRejected 30 and
  /// RecordedRejection 30 make stable 30 rejected but stable 31 and beta 25 allowed.
  /// </summary>
  internal bool WasRejected(VerifiedRelease release, InstallState state) { var channel=ReadChannelRevisions(); var exact=release.Manifest.Channel=="stable"?channel.StableRejected:channel.BetaRejected; var legacy=state.RejectedSequence>channel.RecordedRejection?state.RejectedSequence:channel.LegacyRejected; return release.Manifest.Sequence<=Math.Max(exact,legacy); }
  /// <summary>
  /// Re-checks the pending update under the lock and throws instead of returning false, so a
  /// restart never proceeds on a digest that ApplyPending would refuse.
  /// </summary>
  internal string PendingDigestForRestart() { using var _=Lock(); if(!File.Exists(Path.Combine(Pending,"release.json"))||!File.Exists(Path.Combine(Pending,"package.zip"))) throw new InvalidOperationException("No verified update is waiting."); var preferences=Preferences(); var release=ReadPendingRelease(preferences.Channel); RequireSequence(release,preferences); var state=ReadState()??throw new InvalidOperationException("Not installed."); if(WasRejected(release,state)||state.Active==Id(release)) throw new InvalidDataException("Pending release is no longer applicable."); return release.Digest; }
  /// <summary>
  /// The 64 KiB size cap is checked before the file is read. The envelope is verified against the
  /// channel currently selected in preferences.
  /// </summary>
  private VerifiedRelease ReadPendingRelease(string channel) { var path=Path.Combine(Pending,"release.json"); if(new FileInfo(path).Length>65536) throw new InvalidDataException("Pending release metadata exceeds its limit."); return Verify(File.ReadAllBytes(path),channel); }
  public static T Read<T>(string path) { if(new FileInfo(path).Length>65536) throw new InvalidDataException("Local metadata exceeds its limit."); return ReleaseProtocol.Decode<T>(File.ReadAllBytes(path)); }
  private void Write<T>(string name, T value) => AtomicFile.Write(Path.Combine(Root,name), JsonSerializer.SerializeToUtf8Bytes(value, ReleaseProtocol.Json));
  /// <summary>
  /// The channel is read from the envelope before verification only to choose how to verify it. A
  /// local-only build is accepted only as the recorded bootstrap sequence. The id check ties the
  /// folder name to the signed manifest.
  /// </summary>
  public VerifiedRelease VerifyInstalled(string id, InstallState state) { var path=VersionPath(id); var envelope=File.ReadAllBytes(Path.Combine(path,"release.json")); var release=Verify(envelope,ReadManifestChannel(envelope),true,false); if(release.Manifest.LocalOnly && release.Manifest.Sequence!=state.BootstrapSequence) throw new InvalidDataException("Only the manual bootstrap may be a local build."); if(Id(release)!=id) throw new InvalidDataException("Installed version identity does not match."); PackageVerifier.VerifyFiles(path,release,verifySigner); return release; }
  /// <summary>
  /// Decodes the envelope without any signature check; callers verify it afterwards.
  /// </summary>
  public static string ReadManifestChannel(byte[] envelope) { var signed=ReleaseProtocol.Decode<ReleaseEnvelope>(envelope); var payload=Convert.FromBase64String(signed.Payload); return ReleaseProtocol.Decode<ReleaseManifest>(payload).Channel; }
  /// <summary>
  /// For example, sequence 42 and version 1.3.0 give "42-1.3.0". IdPattern accepts this form only
  /// for a three-part numeric version.
  /// </summary>
  public static string Id(VerifiedRelease release) => $"{release.Manifest.Sequence}-{release.Manifest.Version}";
  /// <summary>
  /// Works only when active.json is absent and accepts local, non-fresh envelopes. The updater
  /// executable is copied from the new version folder to the root launcher. BootstrapSequence is
  /// set only for local-only builds, and the bootstrap sequence becomes the first high-water mark.
  /// </summary>
  public void InstallBootstrap(string package, byte[] envelope, bool consent) { var release=Verify(envelope,ReadManifestChannel(envelope),local:true,fresh:false); using var _=Lock(); if(ReadState() is not null) throw new InvalidOperationException("Companion is already installed. Use its automatic updater."); var id=ExtractVersion(package,release); AtomicFile.Write(Launcher, File.ReadAllBytes(Path.Combine(VersionPath(id),"Lanlevex.Companion.Updater.exe"))); var state=new InstallState(id,null, release.Manifest.LocalOnly ? release.Manifest.Sequence : 0, false, null, 0); Write(Path.GetFileName(StatePath), state); Preferences(new UpdatePreferences(consent,release.Manifest.Channel,Guid.NewGuid().ToString("N"),release.Manifest.Sequence,release.Digest,DateTimeOffset.MinValue)); }
  /// <summary>
  /// An existing folder is reused only if its files verify and its release.json is byte-identical
  /// to the envelope. Otherwise extraction goes into a random staging folder that is moved into
  /// place whole, so a partly extracted tree never appears under the id. Leftover staging is
  /// deleted.
  /// </summary>
  private string ExtractVersion(string package, VerifiedRelease release) { var id=Id(release); var destination=VersionPath(id); if(Directory.Exists(destination)) { PackageVerifier.VerifyFiles(destination,release,verifySigner); if(!File.ReadAllBytes(Path.Combine(destination,"release.json")).AsSpan().SequenceEqual(release.Envelope)) throw new InvalidDataException("Version identity has been reused."); return id; } Directory.CreateDirectory(Path.Combine(Root,"versions")); var staging=Path.Combine(Root,"versions",".staging-"+Guid.NewGuid().ToString("N")); try { PackageVerifier.Extract(package,staging,release,verifySigner); Directory.Move(staging,destination); return id; } finally { if(Directory.Exists(staging)) Directory.Delete(staging,true); } }
  /// <summary>
  /// The full extraction into a throwaway folder proves the archive before anything is staged. The
  /// package is copied under a .new name and then renamed. release.json is written after it, and
  /// HasPendingUpdate needs both files. The high-water mark is raised last.
  /// </summary>
  public void Stage(string package, VerifiedRelease release) { if(release.Manifest.LocalOnly) throw new InvalidDataException("Local builds cannot be remote updates."); using var _=Lock(); var state=ReadState()??throw new InvalidOperationException("Not installed."); var installed=VerifyInstalled(state.Active,state); RequireCompatibleSwitch(release,installed); if(WasRejected(release,state)) throw new InvalidDataException("This release previously failed startup."); var preferences=Preferences(); RequireSequence(release,preferences); var token=Path.Combine(Root,".verify-"+Guid.NewGuid().ToString("N")); try { PackageVerifier.Extract(package,token,release,verifySigner); } finally { if(Directory.Exists(token)) Directory.Delete(token,true); } Directory.CreateDirectory(Pending); RequireSafePath(Pending); File.Copy(package,Path.Combine(Pending,"package.zip.new"),true); File.Move(Path.Combine(Pending,"package.zip.new"),Path.Combine(Pending,"package.zip"),true); AtomicFile.Write(Path.Combine(Pending,"release.json"),release.Envelope); Preferences(preferences with{HighestSequence=release.Manifest.Sequence,HighestDigest=release.Digest}); }
  /// <summary>
  /// Example: with highest 40 and digest D, release 40 with D passes, 40 with another digest fails,
  /// 39 fails and 41 passes. A channel mismatch always fails.
  /// </summary>
  public static void RequireSequence(VerifiedRelease release, UpdatePreferences preferences) { if(release.Manifest.Channel!=preferences.Channel || release.Manifest.Sequence < preferences.HighestSequence || (release.Manifest.Sequence==preferences.HighestSequence && release.Digest!=preferences.HighestDigest)) throw new InvalidDataException("Stale or conflicting release."); }
  /// <summary>
  /// Applies only across channels and only when the package hash differs. Versions are compared
  /// with Version.Parse, then sequence breaks a tie. Example: with stable 1.4.0 at sequence 50
  /// installed, beta 1.3.9 is older, and so is beta 1.4.0 at sequence 20.
  /// </summary>
  internal static bool IsOlderChannelBuild(VerifiedRelease release, VerifiedRelease installed) { var manifest=release.Manifest; var current=installed.Manifest; if(manifest.Channel==current.Channel || manifest.PackageSha256==current.PackageSha256) return false; var order=Version.Parse(manifest.Version).CompareTo(Version.Parse(current.Version)); return order<0 || (order==0 && manifest.Sequence<current.Sequence); }
  private static void RequireCompatibleSwitch(VerifiedRelease release, VerifiedRelease installed) { if(IsOlderChannelBuild(release,installed)) throw new InvalidDataException("Changing the update channel cannot install an older build."); }
  /// <summary>
  /// The Local\ prefix scopes the mutex to the session, and the user SID separates users. Instances
  /// built with a key use a different name, so they don't share a mutex with the public
  /// constructor's instances.
  /// </summary>
  public string RunningAppName => "Local\\Lanlevex.Companion."+(verificationKey == null ? "" : "UpdateTests.")+WindowsIdentity.GetCurrent().User!.Value;
  /// <summary>
  /// WaitOne(0) does not block. If the app holds the mutex, nothing changes and the result is
  /// false. An abandoned mutex counts as owned, and it is released only when owned.
  /// </summary>
  public bool ApplyPending(string? approvedDigest = null) { using var instance = new Mutex(false, RunningAppName); var owns=false; try { try { owns = instance.WaitOne(0); } catch(AbandonedMutexException) { owns=true; } if(!owns) return false; return ApplyPendingCore(approvedDigest); } finally { if(owns) instance.ReleaseMutex(); } }
  /// <summary>
  /// A non-null approvedDigest bypasses the Enabled preference but must equal the pending digest
  /// exactly. The new state keeps the old active build as Previous and waits for health with no
  /// token yet. Pending files are deleted last; if they survive, the next call returns false
  /// because the id is already active.
  /// </summary>
  private bool ApplyPendingCore(string? approvedDigest) { using var _ = Lock(); var state = ReadState() ?? throw new InvalidOperationException("Not installed."); var preferences = Preferences(); if((!preferences.Enabled && approvedDigest is null) || !HasPendingUpdate()) return false; var release = ReadPendingRelease(preferences.Channel); if(approvedDigest is not null && !string.Equals(approvedDigest,release.Digest,StringComparison.Ordinal)) return false; RequireSequence(release,preferences); if(WasRejected(release,state)) throw new InvalidDataException("This release previously failed startup."); if(state.Active==Id(release)) return false; RequireCompatibleSwitch(release,VerifyInstalled(state.Active,state)); var id=ExtractVersion(Path.Combine(Pending,"package.zip"),release); AtomicFile.Write(Launcher, File.ReadAllBytes(Path.Combine(VersionPath(id),"Lanlevex.Companion.Updater.exe"))); Write(Path.GetFileName(StatePath), state with{Active=id,Previous=state.Active,AwaitingHealth=true,HealthToken=null}); File.Delete(Path.Combine(Pending,"release.json")); File.Delete(Path.Combine(Pending,"package.zip")); return true; }
  /// <summary>
  /// Mismatches are ignored silently. A one-byte health-&lt;token&gt; marker records that the build
  /// came up.
  /// </summary>
  public void Acknowledge(string token) { if(!IsManaged() || !TokenPattern().IsMatch(token)) return; if(ReadState()?.HealthToken==token) AtomicFile.Write(Path.Combine(Root,"health-"+token),[1]); }
  /// <summary>
  /// If the app is already running, it is only verified and started with no token, and the state is
  /// left unchanged. Otherwise a rollback may happen, and an existing marker for the last token
  /// confirms the build. State is written before the start so the new process can Acknowledge. Old
  /// markers are cleared only after a confirmation.
  /// </summary>
  public void Launch(bool background = false) { using var _=Lock(); var state=ReadState()??throw new InvalidOperationException("Companion is not installed."); if(Mutex.TryOpenExisting(RunningAppName,out var running)) { running.Dispose(); VerifyInstalled(state.Active,state); StartApp(state,background,null); return; } state=SelectForLaunch(state); var shouldConfirm=HasHealth(state); var token=Guid.NewGuid().ToString("N"); if(shouldConfirm) state=state with{AwaitingHealth=false}; state=state with{HealthToken=token}; Write(Path.GetFileName(StatePath), state); StartApp(state,background,token); Prune(state); if(shouldConfirm) { foreach(var file in Directory.EnumerateFiles(Root,"health-*")) if(Path.GetFileName(file)!="health-"+token) File.Delete(file); } }
  private bool HasHealth(InstallState state) => state.HealthToken is not null && TokenPattern().IsMatch(state.HealthToken) && File.Exists(Path.Combine(Root,"health-"+state.HealthToken));
  /// <summary>
  /// At most 100 folders are examined per call. Active, Previous and names that aren't ids, such as
  /// .staging- folders, are kept. Delete failures are ignored.
  /// </summary>
  internal void Prune(InstallState state) { foreach(var directory in Directory.EnumerateDirectories(Path.Combine(Root,"versions")).Take(100)) { var id=Path.GetFileName(directory); if(id==state.Active || id==state.Previous || !IdPattern().IsMatch(id)) continue; try { Directory.Delete(VersionPath(id),true); } catch(Exception ex) when(Expected(ex)) {} } }
  /// <summary>
  /// Falls back when a token was issued while awaiting health but no marker exists, or when the
  /// active build fails verification and Previous is set. Right after ApplyPending the token is
  /// null, so the first launch runs the new build. The sequence comes from the id prefix, so
  /// "42-1.3.0" gives 42. Clearing Previous prevents a second rollback.
  /// </summary>
  internal InstallState SelectForLaunch(InstallState state) { var fallback = state.AwaitingHealth && state.HealthToken is not null && !HasHealth(state); if(!fallback) { try { _=VerifyInstalled(state.Active,state); return state; } catch(Exception ex) when(Expected(ex) && state.Previous is not null) { fallback=true; } } if(!fallback || state.Previous is null) throw new InvalidDataException("No verified working release is available."); _=VerifyInstalled(state.Previous,state); if(!IdPattern().IsMatch(state.Active)) throw new InvalidDataException("Invalid failed release identity."); var sequence=long.Parse(state.Active.AsSpan(0,state.Active.IndexOf('-')),System.Globalization.CultureInfo.InvariantCulture); RememberFailedRelease(state,sequence); return state with{Active=state.Previous,Previous=null,AwaitingHealth=false,HealthToken=null,RejectedSequence=Math.Max(state.RejectedSequence,sequence)}; }
  /// <summary>
  /// If the failed build's envelope can't be verified or doesn't match its id, the sequence goes to
  /// LegacyRejected. An unmigrated state.RejectedSequence is folded in first. Raising
  /// RecordedRejection stops WasRejected from reading the state value again.
  /// </summary>
  private void RememberFailedRelease(InstallState state, long sequence) { string? channel = null; try { var envelope=File.ReadAllBytes(Path.Combine(VersionPath(state.Active),"release.json")); var release=Verify(envelope,ReadManifestChannel(envelope),true,false); if(Id(release)==state.Active) channel=release.Manifest.Channel; } catch(Exception ex) when(Expected(ex)) {} var migrated=ReadChannelRevisions(); if(state.RejectedSequence>migrated.RecordedRejection) migrated=migrated with{LegacyRejected=Math.Max(migrated.LegacyRejected,state.RejectedSequence)}; migrated=channel switch { "stable"=>migrated with{StableRejected=Math.Max(migrated.StableRejected,sequence)}, "beta"=>migrated with{BetaRejected=Math.Max(migrated.BetaRejected,sequence)}, _=>migrated with{LegacyRejected=Math.Max(migrated.LegacyRejected,sequence)} }; Write(ChannelRevisionsFile,migrated with{RecordedRejection=Math.Max(state.RejectedSequence,sequence)}); }
  /// <summary>
  /// The process handle is disposed at once; the launch doesn't wait for the app.
  /// </summary>
  private void StartApp(InstallState state, bool background, string? token) { var start = new ProcessStartInfo(Path.Combine(VersionPath(state.Active),"Lanlevex.Companion.exe")){UseShellExecute=false,WorkingDirectory=VersionPath(state.Active)}; if(token is not null) start.ArgumentList.Add("--update-health="+token); if(background) start.ArgumentList.Add("--background"); using(Process.Start(start) ?? throw new IOException("Unable to launch Companion.")) {} }
  /// <summary>
  /// Process-wide flag set with Interlocked so the helper starts at most once, and reset only when
  /// a start fails.
  /// </summary>
  private static int exitHelperStarted;
  /// <summary>
  /// Returns false when not managed, when there is no pending update, or when this isn't a restart
  /// and updates are disabled. The updater inside the active version folder receives this process
  /// id and its UTC start ticks. A restart also passes the pending digest, and any failure resets
  /// the flag and rethrows.
  /// </summary>
  public bool StartExitHelper(bool restart = false) { if(!IsManaged()) return false; if(!restart && !Preferences().Enabled || !HasPendingUpdate()) return false; if(Interlocked.Exchange(ref exitHelperStarted,1)!=0) return false; try { var state=ReadState(); VerifyInstalled(state!.Active,state); var start=new ProcessStartInfo(Path.Combine(VersionPath(state.Active),"Lanlevex.Companion.Updater.exe")){UseShellExecute=false,CreateNoWindow=true}; start.ArgumentList.Add("--apply-on-exit"); start.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)); start.ArgumentList.Add(Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)); if(restart) { start.ArgumentList.Add("--restart"); start.ArgumentList.Add(PendingDigestForRestart()); } using(Process.Start(start) ?? throw new IOException("Unable to start the signed update helper.")) {} return true; } catch { Interlocked.Exchange(ref exitHelperStarted,0); throw; } }
  /// <summary>
  /// Ids allow up to 16 sequence digits; tokens are 32 lowercase hex digits, matching Guid "N"
  /// format.
  /// </summary>
  [GeneratedRegex("^[0-9]{1,16}-[0-9]+\\.[0-9]+\\.[0-9]+$", RegexOptions.CultureInvariant)] private static partial Regex IdPattern(); [GeneratedRegex("^[0-9a-f]{32}$", RegexOptions.CultureInvariant)] private static partial Regex TokenPattern(); }

public static class PackageVerifier
{
    /// <summary>
    /// Without a signer callback, executables are checked with Authenticode.Verify.
    /// </summary>
    public static void Extract(string archive, string destination, VerifiedRelease release) => Extract(archive,destination,release,null);
    internal static void Extract(string archive, string destination, VerifiedRelease release, Action<string,string>? verifySigner)
    {
        var manifest = release.Manifest;
        // Size and hash of the whole archive are checked before it is opened.
        if (new FileInfo(archive).Length != manifest.PackageSize || ReleaseProtocol.HashFile(archive) != manifest.PackageSha256) throw new InvalidDataException("Package integrity check failed.");
        if (Directory.Exists(destination)) throw new IOException("Destination already exists.");
        Directory.CreateDirectory(destination);
        using var zip = System.IO.Compression.ZipFile.OpenRead(archive);
        // Duplicate manifest names make ToDictionary throw ArgumentException.
        var expected = manifest.Files.ToDictionary(f => f.Name, StringComparer.Ordinal);
        // Equal counts plus removing each entry by name mean the archive matches the manifest
        // exactly; a duplicate entry fails its second Remove.
        if (zip.Entries.Count != expected.Count) throw new InvalidDataException("Unexpected package entries.");
        foreach (var entry in zip.Entries)
        {
            // The high 16 bits of ExternalAttributes carry the Unix mode, where file type 0xA000
            // is a symbolic link. The low bits are checked for the Windows reparse attribute.
            if (!expected.Remove(entry.FullName, out var file) || entry.Length != file.Size || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Unexpected or unsafe package entry.");
            var target = Path.Combine(destination, file.Name);
            using (var input = entry.Open()) using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[65536]; long total = 0; int read;
                // Counts the bytes actually decompressed instead of trusting the entry's declared
                // length, and stops as soon as they exceed the manifest size.
                while ((read = input.Read(buffer)) > 0) { total += read; if (total > file.Size) throw new InvalidDataException("Expanded file exceeds its limit."); output.Write(buffer, 0, read); }
                // Forces the data to disk before the file is re-read for its hash.
                output.Flush(true);
                if (total != file.Size) throw new InvalidDataException("Truncated file.");
            }
            if (ReleaseProtocol.HashFile(target) != file.Sha256) throw new InvalidDataException("File integrity check failed.");
        }
        // Signer checks run after every file is in place. release.json is written last so
        // VerifyInstalled can read it later.
        VerifyFiles(destination, release, verifySigner);
        AtomicFile.Write(Path.Combine(destination,"release.json"), release.Envelope);
    }
    public static void VerifyFiles(string directory, VerifiedRelease release) => VerifyFiles(directory,release,null);
    internal static void VerifyFiles(string directory, VerifiedRelease release, Action<string,string>? verifySigner)
    {
        foreach (var file in release.Manifest.Files)
        {
            var path=Path.Combine(directory,file.Name);
            if ((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0 || new FileInfo(path).Length!=file.Size || ReleaseProtocol.HashFile(path)!=file.Sha256) throw new InvalidDataException("Installed release integrity check failed.");
            // An empty AuthenticodeSha256 disables signer checks. Only names ending in ".exe" with
            // that exact case are checked.
            if (release.Manifest.AuthenticodeSha256 != "" && file.Name.EndsWith(".exe",StringComparison.Ordinal)) { if(verifySigner==null) Authenticode.Verify(path, release.Manifest.AuthenticodeSha256); else verifySigner(path, release.Manifest.AuthenticodeSha256); }
        }
    }
}
/// <summary>
/// The temporary file sits next to the target under a random name and is written through and
/// flushed. It then replaces the existing file or is moved into place, and a leftover temporary
/// file is deleted in finally.
/// </summary>
public static class AtomicFile
{ public static void Write(string path, byte[] content) { var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp"; try { using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough)) { output.Write(content); output.Flush(true); } if(File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path); } finally { if(File.Exists(temporary)) File.Delete(temporary); } } }

public static class Authenticode
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct TrustFile { public uint Size; [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string Path; public nint Handle; public nint Subject; }
    private struct TrustData { public uint Size; public nint Policy,Sip; public uint UiChoice,Revocation,UnionChoice; public nint File; public uint StateAction; public nint State,Url; public uint Flags,UiContext; public nint SignatureSettings; }
    [System.Runtime.InteropServices.DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);
    /// <summary>
    /// Returns the lowercase hex SHA-256 of the signing certificate, and throws when expected is
    /// given and differs.
    /// </summary>
    public static string Verify(string path, string? expected = null)
    {
        // The file record is marshaled to unmanaged memory because TrustData holds only a pointer
        // to it.
        var file = new TrustFile { Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<TrustFile>(), Path = path };
        nint fileHandle = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf<TrustFile>());
        System.Runtime.InteropServices.Marshal.StructureToPtr(file, fileHandle, false);
        var data = new TrustData { Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<TrustData>(), UiChoice = 2, Revocation = 1, UnionChoice = 1, File = fileHandle, StateAction = 1, Flags = 0x00001000 | 0x00000080 };
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        try
        {
            // Any nonzero result is treated as untrusted.
            if (WinVerifyTrust(-1, ref action, ref data) != 0) throw new CryptographicException("Windows does not trust this executable's signature.");
            // Reloads the certificate embedded in the signature to hash it with SHA-256.
            using var unmanaged = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
            using var certificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(unmanaged.GetRawCertData());
            var digest = Convert.ToHexStringLower(certificate.GetCertHash(HashAlgorithmName.SHA256));
            if (expected is not null && digest != expected) throw new CryptographicException("Executable publisher does not match the signed release.");
            return digest;
        }
        finally
        {
            // Runs whether or not verification succeeded. The second call changes only StateAction
            // and its result is ignored, then the marshaled string and the block are freed.
            data.StateAction = 2; _=WinVerifyTrust(-1, ref action, ref data);
            System.Runtime.InteropServices.Marshal.DestroyStructure<TrustFile>(fileHandle); System.Runtime.InteropServices.Marshal.FreeHGlobal(fileHandle);
        }
    }
}
