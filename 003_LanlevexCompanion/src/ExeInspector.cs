using System.Diagnostics;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Integrations;
using Lanlevex.Companion.Updates;
using Microsoft.Win32;

namespace Lanlevex.Companion;

/// <summary>Reads what a Windows executable says about itself and where it is installed.</summary>
public static class ExeInspector
{
    public static ExeDetails Inspect(string path)
    {
        var info = FileVersionInfo.GetVersionInfo(path);
        var folder = Path.GetDirectoryName(path) ?? "";
        var (uninstallName, uninstallPublisher) = UninstallEntry(path);
        return new(Path.GetFileName(path), info.ProductName?.Trim() ?? "", info.CompanyName?.Trim() ?? "", info.FileDescription?.Trim() ?? "",
            info.OriginalFilename?.Trim() ?? "", StorePackageTitle(folder) is { Length: > 0 } title ? title : Path.GetFileName(folder),
            Path.GetFileName(Path.GetDirectoryName(folder)) ?? "", ReleaseProtocol.HashFile(path), LauncherInstalls.SteamAppId(path), LauncherInstalls.GogId(path),
            uninstallName, uninstallPublisher);
    }

    /// <summary>The evidence that the executable is a game; null when it is excluded or can't be read.</summary>
    public static CandidateSignals? Signals(string path, bool fullscreen)
    {
        if (DetectionPolicy.IsExcluded(Path.GetFileNameWithoutExtension(path))) return null;
        try
        {
            if (!File.Exists(path)) return null;
            var folder = Path.GetDirectoryName(path)!;
            return new(InWindowsGameList(path), LauncherInstalls.SteamAppId(path) is not null || LauncherInstalls.GogId(path) is not null, fullscreen,
                DetectionPolicy.LooksLikeGameFolder(Directory.EnumerateFiles(folder).Select(Path.GetFileName).OfType<string>()),
                folder.Split(Path.DirectorySeparatorChar).Any(part => part.Contains("games", StringComparison.OrdinalIgnoreCase)
                    || part.Equals("steamapps", StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>The Windows game list: GameConfigStore's entries name the executables Windows treats as games.</summary>
    private static bool InWindowsGameList(string path)
    {
        using var children = Registry.CurrentUser.OpenSubKey(@"System\GameConfigStore\Children");
        if (children is null) return false;
        foreach (var name in children.GetSubKeyNames())
        {
            using var child = children.OpenSubKey(name);
            if (child?.GetValue("MatchedExeFullPath") is string matched && matched.Equals(path, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>The title of the Windows Store package whose folder holds the file, or "".</summary>
    private static string StorePackageTitle(string folder)
    {
        for (var directory = folder; !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory))
            if (DetectionPolicy.StorePackageTitle(Path.GetFileName(directory)) is { Length: > 0 } title) return title;
        return "";
    }

    /// <summary>
    /// The uninstall entry whose install location holds the file; the deepest location wins, so a
    /// launcher's entry does not name the games inside its folder.
    /// </summary>
    private static (string Name, string Publisher) UninstallEntry(string path)
    {
        const string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        var (best, deepest) = (("", ""), 0);
        foreach (var (hive, view) in new[] { (RegistryHive.CurrentUser, RegistryView.Default), (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32) })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var entries = root.OpenSubKey(uninstall);
                if (entries is null) continue;
                foreach (var name in entries.GetSubKeyNames())
                {
                    using var entry = entries.OpenSubKey(name);
                    if (entry?.GetValue("InstallLocation") is not string location || location.Trim().Trim('"').Length < 4) continue;
                    var folder = Path.TrimEndingDirectorySeparator(location.Trim().Trim('"')) + Path.DirectorySeparatorChar;
                    if (folder.Length > deepest && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                        (best, deepest) = (((entry.GetValue("DisplayName") as string ?? "").Trim(), (entry.GetValue("Publisher") as string ?? "").Trim()), folder.Length);
                }
            }
            catch (System.Security.SecurityException) { }
        }
        return best;
    }
}
