/*
 * Chooses one of three modes from the arguments: applying a pending update after a running
 * Companion exits, running the embedded first-run installer or its no-change preview, and
 * launching the installed app. Every mode works through one Installation object and may recreate
 * missing Desktop and Start Menu shortcuts. Errors that Installation.Expected accepts are logged
 * to last-update-error.txt, usually shown to the user, and make Main return 1; other exceptions
 * are not caught here.
 */
using System.Globalization;
using System.Diagnostics;
using Lanlevex.Companion.Updates;

namespace Lanlevex.Companion.Updater;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            var install = new Installation();
            // Accepts exactly three arguments, or five when the fourth is --restart and the fifth
            // is 64 ASCII hex digits; for example, --apply-on-exit 4120 <ticks> --restart <64 hex>
            // takes the restart path.
            if (args.Length >= 3 && args[0] == "--apply-on-exit" &&
                (args.Length == 3 || (args.Length == 5 && args[3] == "--restart" &&
                 args[4].Length == 64 && args[4].All(char.IsAsciiHexDigit))))
            {
                var parentId = int.Parse(args[1], CultureInfo.InvariantCulture);
                var started = long.Parse(args[2], CultureInfo.InvariantCulture);
                try
                {
                    using var parent = Process.GetProcessById(parentId);
                    var state = install.ReadState() ?? throw new InvalidOperationException("Not installed.");
                    // The parent must match both its UTC start ticks and the executable of the
                    // active version, so a reused process id belonging to another program is
                    // rejected before waiting on it.
                    if (parent.StartTime.ToUniversalTime().Ticks != started ||
                        !string.Equals(parent.MainModule?.FileName, Path.Combine(install.VersionPath(state.Active), "Lanlevex.Companion.exe"),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Update parent identity does not match.");
                    }

                    parent.WaitForExit();
                }
                catch (ArgumentException)
                {
                    // The original process is already gone.
                }

                // Three arguments is the silent path: no launch and no result dialog, and Main's
                // catch also skips the error dialog for it.
                if (args.Length == 3)
                {
                    if (install.ApplyPending())
                    {
                        TryCreateShortcuts(install);
                    }
                    return 0;
                }
                bool updated;
                try
                {
                    // With --restart, expected failures only fall back to the installed version,
                    // because Companion is reopened either way.
                    updated = install.ApplyPending(args[4]);
                }
                catch (Exception error) when (Installation.Expected(error))
                {
                    updated = false;
                }
                TryCreateShortcuts(install);
                install.Launch();
                if (!updated)
                {
                    NativeUi.Info("Companion update", "The update could not be installed. Companion reopened with its installed version.");
                }
                return 0;
            }

            // With no arguments, an embedded bootstrap.zip selects setup; without it, the call
            // falls through to launching.
            var preview = args.SequenceEqual(["--preview"]);
            if ((args.Length == 0 && typeof(Program).Assembly.GetManifestResourceNames().Contains("bootstrap.zip")) || preview)
            {
                Setup(install, preview);
                return 0;
            }
            if (args.Length == 0 || args.SequenceEqual(["--launch"]) || args.SequenceEqual(["--background"]))
            {
                TryCreateShortcuts(install);
                // --launch and no arguments start Companion normally; only --background passes
                // true.
                install.Launch(args.Contains("--background"));
                return 0;
            }
            throw new ArgumentException("Unsupported updater operation.");
        }
        catch (Exception error) when (Installation.Expected(error))
        {
            // The log write is best effort: failures accepted by Expected are swallowed so the
            // original error still reaches the dialog and the return code.
            try
            {
                var directory = Installation.DefaultRoot;
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, "last-update-error.txt"),
                    $"{DateTimeOffset.UtcNow:O}{Environment.NewLine}{error.GetType().Name}: {error.Message}");
            }
            catch (Exception diagnosticError) when (Installation.Expected(diagnosticError))
            {
            }
            // Shown for every mode except the silent three-argument apply, which has no user
            // waiting on it.
            if (!args.Contains("--apply-on-exit") || args.Contains("--restart"))
            {
                NativeUi.Error("Companion could not complete this operation",
                    "Your recordings are preserved.\n\n" + error.Message);
            }
            return 1;
        }
    }

    private static void Setup(Installation install, bool preview)
    {
        // BootstrapLabel is evaluated before the dialog opens, so a manifest that fails
        // verification stops setup before consent is asked; preview never reads the manifest.
        var consent = NativeUi.AskToInstall(preview ? "Installer preview — no changes will be made." : BootstrapLabel());
        if (consent is null)
        {
            return;
        }
        if (preview)
        {
            NativeUi.Info("Preview only", "Nothing was installed.");
            return;
        }
        // Wait blocks until the install task finishes and rethrows its exception, so a failed
        // install skips the shortcuts and reaches Main's catch.
        NativeUi.Wait("Installing Companion", "Verifying and installing…",
            Task.Run(() => InstallEmbedded(install, consent.Value)));
        var shortcuts = true;
        // A shortcut failure does not fail setup; it only changes the closing message.
        shortcuts = CreateShortcuts(install);
        if (NativeUi.Ask("Companion is installed", (shortcuts
                ? "You can open it from the Desktop or Start Menu." : "The application shortcuts could not be created. Open Companion from its installation folder.") +
            "\n\nOpen it now?"))
        {
            install.Launch();
        }
    }

    private static string BootstrapLabel()
    {
        using var stream = typeof(Program).Assembly.GetManifestResourceStream("bootstrap.json")!;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var manifest = buffer.ToArray();
        // Local-only manifests are allowed here, and packageVerified is false because the package
        // has not been checked yet when this label is built.
        var release = ReleaseProtocol.Verify(
            manifest, Installation.ReadManifestChannel(manifest), allowLocal: true, packageVerified: false);
        return release.Manifest.LocalOnly
            ? "Owner test build. This package cannot be published to the automatic update channel."
            : "Version " + release.Manifest.Version;
    }

    private static void InstallEmbedded(Installation install, bool consent)
    {
        // A random name opened with CreateNew never reuses an existing temp file; the inner using
        // block closes the file before InstallBootstrap reads it.
        var package = Path.Combine(Path.GetTempPath(), "Lanlevex-setup-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            using (var source = typeof(Program).Assembly.GetManifestResourceStream("bootstrap.zip")!)
            using (var destination = new FileStream(package, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(destination);
            }
            using var manifestStream = typeof(Program).Assembly.GetManifestResourceStream("bootstrap.json")!;
            using var buffer = new MemoryStream();
            manifestStream.CopyTo(buffer);
            install.InstallBootstrap(package, buffer.ToArray(), consent);
        }
        finally
        {
            // The temporary package is deleted whether installation succeeded or threw.
            if (File.Exists(package))
            {
                File.Delete(package);
            }
        }
    }

    private static void TryCreateShortcuts(Installation install)
    {
        // The result is discarded because these callers show no shortcut message.
        CreateShortcuts(install);
    }

    private static bool CreateShortcuts(Installation install)
    {
        // Shortcuts launch an existing installation; they never start a download.
        if (install.ReadState() is null || !File.Exists(install.Launcher))
        {
            return false;
        }
        // Both locations are attempted before the results are combined, so a Desktop failure does
        // not skip the Start Menu.
        var desktop = CreateShortcutIfMissing(install, Installation.ShortcutRoot);
        var startMenu = CreateShortcutIfMissing(install, Installation.StartMenuRoot);
        return desktop && startMenu;
    }

    private static bool CreateShortcutIfMissing(Installation install, string directory)
    {
        var path = Path.Combine(directory, "Lanlevex Companion.lnk");
        // An existing link counts as success and is left untouched, whatever it points to.
        if (File.Exists(path))
        {
            return true;
        }
        try
        {
            Directory.CreateDirectory(directory);
            NativeUi.CreateShortcut(install.Launcher, "--launch", install.Root, path);
            return true;
        }
        catch (Exception error) when (Installation.Expected(error) || error is
            System.Runtime.InteropServices.COMException)
        {
            return false;
        }
    }
}
