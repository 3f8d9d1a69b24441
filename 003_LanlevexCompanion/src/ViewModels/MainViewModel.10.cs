/*
 * Drives four parts of the main window's state: the rules-management panel around the program
 * picker, the Steam account link, the app update actions, and the helpers for preview data and
 * program picking. Steam calls all go through RequestSteamAsync, which sets steamBusy, waits on
 * the shared network semaphore, sends the action and copies the reply fields into Steam state.
 * SteamSettingsTick calls it again on a timer while the settings are visible. Update actions set
 * updateActionRunning or channelChangeRunning, which turn off the Can* properties so that no
 * second action can start. RefreshUpdateState then republishes every bound update property. Async
 * paths check disposed before raising notifications.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Input;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Services;
using Lanlevex.Companion.Updates;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace Lanlevex.Companion.ViewModels;

public sealed partial class MainViewModel : Observable, IDisposable
{
    private void CloseRulesManagement()
    {
        // Returning early when no panel is open keeps closing from raising change notifications
        // for nothing.
        if (rulesManagementKind is null) return;
        rulesManagementKind = null;
        NotifyRulesManagementState();
    }

    private void CloseRulesManagementIfOpen()
    {
        if (rulesManagementKind is not null)
            CloseRulesManagement();
    }

    /// <summary>
    /// The current kind is recorded before the picker opens so RestoreRulesManagementAfterPicker
    /// can reopen the same panel; if none was open, null is recorded and the restore does nothing.
    /// </summary>
    private void RememberRulesManagementForPicker()
    {
        returnToRulesManagementKind = rulesManagementKind;
    }

    private void RestoreRulesManagementAfterPicker()
    {
        var rulesKind = returnToRulesManagementKind;
        if (rulesKind is null) return;
        // The field is cleared before reopening, so a second restore call is a no-op.
        returnToRulesManagementKind = null;
        OpenRulesManagement(rulesKind);
    }
    /// <summary>
    /// Each command is created on first access and cached in its field, so bindings always get the
    /// same instance.
    /// </summary>
    public ICommand SteamConnectCommand => steamConnectCommand ??= new AsyncCommand(_ => ConnectSteamAsync());
    public ICommand SteamSyncLibraryCommand => steamSyncCommand ??= new AsyncCommand(_ => RequestSteamAsync("steamLibrarySync"));
    public ICommand SteamRefreshCommand => steamRefreshCommand ??= new AsyncCommand(_ => RequestSteamAsync("steamStatus"));
    /// <summary>
    /// Connecting needs steamKnown, which is set only after a successful Steam reply, so the button
    /// stays off until the first status comes back.
    /// </summary>
    public bool SteamCanConnect => !preview && Connected && steamKnown && !steamLinked && !steamDisconnecting && !steamBusy;
    public bool SteamCanSync => !preview && Connected && steamLinked && !steamBusy && !SteamSyncActive;
    public bool SteamCanRefresh => !preview && Connected && !steamBusy;
    /// <summary>
    /// A sign-in counts as pending only while Now() is before the signInExpiresAt value taken from
    /// the last reply.
    /// </summary>
    public bool SteamConnecting => steamSignIn is not null && Now() < steamLinkExpiresAt;
    public string SteamConnectLabel => SteamConnecting ? "Reopen Steam sign-in" : "Connect Steam";
    private bool SteamSyncActive => steamSyncStatus is "pending" or "running";

    private string SteamAccountLabel => steamPersona.Length > 0 ? steamPersona : "Steam";
    /// <summary>
    /// The first condition that matches wins, and an action error outranks everything else. For
    /// example, with the account linked, status "done", 42 matches and no persona, the text is
    /// "Steam is connected. 42 games matched to Lanlevex."
    /// </summary>
    public string SteamConnectionMessage => steamActionError.Length > 0 ? steamActionError
        : !steamKnown && steamBusy ? "Checking the Steam connection…"
        : !steamKnown ? "Connect a Steam account to import your game library."
        : steamDisconnecting ? "Disconnecting Steam…"
        : !steamLinked && SteamConnecting ? "Finish signing in to Steam in your browser."
        : !steamLinked ? "Connect the Steam account you want to use in Lanlevex."
        : SteamSyncActive ? $"{SteamAccountLabel} is connected. Importing your library…"
        : steamSyncError == "private_library" ? "Steam is connected. Make Game details public in Steam, then sync again."
        : steamSyncStatus == "done" ? $"{SteamAccountLabel} is connected. {steamMatched} games matched to Lanlevex."
        : steamSyncStatus is "failed" or "error" ? $"{SteamAccountLabel} is connected. Library sync failed. Try syncing again."
        : $"{SteamAccountLabel} is connected to your Lanlevex account.";

    /// <summary>
    /// Each derived Steam property reads several fields, so every one is republished whenever any
    /// Steam field changes.
    /// </summary>
    private void SteamStateChanged()
    {
        Changed(nameof(SteamConnectionMessage));
        Changed(nameof(SteamConnecting));
        Changed(nameof(SteamConnectLabel));
        Changed(nameof(SteamCanConnect));
        Changed(nameof(SteamCanSync));
        Changed(nameof(SteamCanRefresh));
    }

    private void ResetSteamState()
    {
        // A zero steamRefreshAt makes the next SteamSettingsTick request status at once.
        steamRefreshAt = steamLinkExpiresAt = steamImportWatchUntil = 0;
        steamSignIn = null;
        steamKnown = steamLinked = steamDisconnecting = false;
        steamPersona = steamSyncStatus = steamSyncError = steamActionError = "";
        steamMatched = 0;
        SteamStateChanged();
    }

    private void SteamSettingsTick()
    {
        if (preview || !Connected || !SettingsOpen || !WindowVisible || steamBusy) return;
        // A link whose expiry has passed is dropped, and the user is told the sign-in timed out.
        if (steamSignIn is not null && !SteamConnecting)
        {
            steamSignIn = null;
            steamActionError = "Steam sign-in timed out. Connect again to retry.";
            SteamStateChanged();
        }
        // Polls only when the refresh time is due and one of these holds: status was never
        // fetched, a sign-in is pending, or a sync is running inside its watch window. The call is
        // fire-and-forget and relies on RequestSteamAsync's own busy guard.
        if (Now() >= steamRefreshAt && (steamRefreshAt == 0 || SteamConnecting || SteamSyncActive && Now() < steamImportWatchUntil))
            _ = RequestSteamAsync("steamStatus");
    }

    private async Task ConnectSteamAsync()
    {
        if (!SteamCanConnect) return;
        // While a sign-in link is still valid, the browser is reopened with it instead of asking
        // the server for a new one.
        if (SteamConnecting) { LaunchSteamSignIn(); return; }
        await RequestSteamAsync("steamConnect");
    }

    private async Task RequestSteamAsync(string action)
    {
        if (steamBusy || preview || !Connected) return;
        // The identity is captured before any await, so a reply that arrives after an account
        // change is dropped by the Owns check below.
        var owner = state.Identity;
        var ownerUid = owner?.Uid;
        steamBusy = true;
        steamActionError = "";
        SteamStateChanged();
        try
        {
            // The shared network semaphore serializes this call with other API traffic and is
            // released even when the send throws.
            await network.WaitAsync(stop.Token);
            JsonElement reply;
            try { reply = await api.SendAsync(state, action, new { }, stop.Token); }
            finally { network.Release(); }
            if (!Owns(owner, ownerUid)) return;
            steamKnown = true;
            // Only a JSON true literal counts as linked; a missing or non-boolean value means not
            // linked.
            steamLinked = reply.TryGetProperty("linked", out var linked) && linked.ValueKind == JsonValueKind.True;
            steamPersona = Text(reply, "persona");
            steamSyncStatus = Text(reply, "syncStatus");
            steamSyncError = Text(reply, "syncError");
            // A missing or non-integer match count becomes 0.
            steamMatched = reply.TryGetProperty("matched", out var matched) && matched.TryGetInt32(out var count) ? count : 0;
            // A library sync is watched for ten minutes, so the settings keep refreshing while it runs.
            if (action == "steamLibrarySync") steamImportWatchUntil = Now() + 10 * 60_000;
            // A new sign-in link is kept only if it is an absolute https URI and comes with an
            // integer expiry; otherwise the previous link stays. Only the connect action opens the
            // browser, so status polls just update the state.
            if (steamLinked) steamSignIn = null;
            else if (Uri.TryCreate(Text(reply, "signInUrl"), UriKind.Absolute, out var link) && link.Scheme == Uri.UriSchemeHttps
                && reply.TryGetProperty("signInExpiresAt", out var expires) && expires.TryGetInt64(out var expiresAt))
            {
                steamSignIn = link;
                steamLinkExpiresAt = expiresAt;
                if (action == "steamConnect") LaunchSteamSignIn();
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (ApiException error) { steamActionError = error.Message; }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            // Network, IO and similar failures get one generic message instead of the raw
            // exception text.
            steamActionError = "Couldn't reach Steam right now. Try again in a moment.";
        }
        finally
        {
            // The next refresh is pushed back even after a failure, so errors don't cause a
            // request on every tick.
            steamRefreshAt = Now() + SteamRefreshIntervalMs;
            steamBusy = false;
            if (!disposed) SteamStateChanged();
        }
    }

    private void LaunchSteamSignIn()
    {
        if (steamSignIn is null) return;
        try
        {
            // UseShellExecute hands the URL to the default browser; the returned process handle is
            // disposed at once.
            using var process = Process.Start(new ProcessStartInfo(steamSignIn.AbsoluteUri) { UseShellExecute = true });
            steamActionError = "";
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            steamActionError = "Could not open your browser. Reopen Steam sign-in to retry.";
        }
        SteamStateChanged();
    }

    public string UpdateStatus
    {
        // A local message comes first, then the updater's own status, then a fallback that depends
        // on preview mode.
        get => updateMessage ?? updates?.Status ?? (preview ? "Automatic updates are unavailable in preview." : "Updates are temporarily unavailable.");
    }

    private void RefreshUpdateState()
    {
        Changed(nameof(UpdateStatus));
        Changed(nameof(AutomaticUpdates));
        Changed(nameof(IsStableUpdateChannel));
        Changed(nameof(IsBetaUpdateChannel));
        Changed(nameof(CanChangeUpdateChannel));
        Changed(nameof(CanCheckForUpdates));
        Changed(nameof(CanRestartForUpdate));
        Changed(nameof(UpdateReady));
    }

    public bool UpdateReady => updates?.UpdateReady == true;
    public bool CanCheckForUpdates => CanUpdate && !updateActionRunning && !channelChangeRunning;
    public bool CanRestartForUpdate => UpdateReady && !updateActionRunning && !channelChangeRunning;
    public bool CanChangeUpdateChannel => CanUpdate && !updateActionRunning && !channelChangeRunning;
    public bool IsStableUpdateChannel => updates?.Channel == "stable";
    public bool IsBetaUpdateChannel => updates?.Channel == "beta";
    public ICommand ChangeUpdateChannelCommand => changeUpdateChannelCommand ??= new RelayCommand(value => _ = ChangeUpdateChannelAsync(value as string));
    public event Action? UpdatesSectionRequested;
    public ICommand OpenUpdatesCommand { get; }
    public ICommand CheckForUpdatesCommand { get; }
    public ICommand RestartForUpdateCommand { get; }
    public event Action? UpdateRestartRequested;

    private async Task CheckForUpdatesAsync()
    {
        // The updater is copied into a local so the same instance is used across the await.
        var updater = updates;
        if (updater is null || !CanCheckForUpdates) return;
        updateMessage = null;
        updateActionRunning = true;
        RefreshUpdateState();
        try
        {
            await CheckSelectedChannelAsync(updater);
        }
        finally
        {
            updateActionRunning = false;
            if (!disposed) RefreshUpdateState();
        }
    }

    private async Task ChangeUpdateChannelAsync(string? channel)
    {
        var updater = updates;
        // Only the exact strings "stable" or "beta" are accepted, and choosing the channel that is
        // already selected (ignoring case) does nothing.
        if (updater is null || !CanChangeUpdateChannel || channel is not
            ("stable" or "beta") ||
            string.Equals(updater.Channel, channel, StringComparison.OrdinalIgnoreCase))
            return;
        updateMessage = null;
        channelChangeRunning = true;
        RefreshUpdateState();
        try
        {
            await updater.ChangeChannelAsync(channel, stop.Token);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Cancellation during shutdown skips the follow-up check; the finally block still
            // clears the running flag.
            return;
        }
        catch (Exception error) when (Installation.Expected(error))
        {
            Report(error);
            updateMessage = "Couldn't change the update channel. Try again in a moment.";
            return;
        }
        finally
        {
            channelChangeRunning = false;
            if (!disposed) RefreshUpdateState();
        }
        // After a successful switch, the new channel is checked at once, after
        // channelChangeRunning has already been cleared.
        if (!disposed)
            await CheckSelectedChannelAsync(updater);
    }

    /// <summary>
    /// Running flags are left to the callers; this method only reports expected failures and sets
    /// the message.
    /// </summary>
    private async Task CheckSelectedChannelAsync(UpdateClient updater)
    {
        try
        {
            await updater.CheckManuallyAsync(stop.Token);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception error) when (Installation.Expected(error))
        {
            if (disposed) return;
            Report(error);
            updateMessage = "Couldn't check for updates. Try again in a moment.";
            RefreshUpdateState();
        }
    }

    private async Task RestartForUpdateAsync()
    {
        var updater = updates;
        if (updater is null || !CanRestartForUpdate) return;
        updateActionRunning = true;
        RefreshUpdateState();
        try
        {
            // The confirmation sits inside the try, so declining still clears updateActionRunning
            // in the finally block.
            if (!await Ui.ConfirmAsync("Restart to update?",
                "Companion will save your playtime and restart to install the update. Your games will stay open.")) return;
            // Playtime is saved before the installer restart so no session data is lost.
            Save();
            if (!updater.RestartToInstall())
            {
                updateMessage = "The update isn’t ready. Check for updates and try again.";
                return;
            }
            // The event is raised only after RestartToInstall succeeds, leaving shutdown to
            // whoever handles it.
            UpdateRestartRequested?.Invoke();
        }
        catch (Exception error) when (Installation.Expected(error))
        {
            Report(error);
            updateMessage = "Couldn’t restart to install the update. Try again in a moment.";
        }
        finally
        {
            updateActionRunning = false;
            if (!disposed) RefreshUpdateState();
        }
    }
/// <summary>
/// 30 minutes in milliseconds: 30 × 60 × 1000 = 1,800,000.
/// </summary>
private static readonly long DeferLimitMs = 30L * 60 * 1000;

    internal static long PreviewTimestamp(int daysAgo, int hour, int minute)
    {
        // Starts from local midnight. For example, daysAgo 1, hour 20, minute 30 gives yesterday
        // at 20:30 local time, which is then converted to Unix milliseconds.
        var date = DateTime.Now.Date.AddDays(-daysAgo).AddHours(hour).AddMinutes(minute);
        return new DateTimeOffset(date).ToUnixTimeMilliseconds();
    }

    internal static RecordedSession PreviewSession(string id, string game, string name, int poster, int daysAgo, int hour, int minutes, string status = "Synced", string label = "")
    {
        // The start is at hour:00 and the end is minutes later; AddMinutes carries overflow, so
        // hour 21 with 90 minutes ends at 22:30. Active seconds are minutes times MinimumSeconds,
        // and poster 7 becomes p07.jpg.
        return new(id, game, name, PreviewTimestamp(daysAgo, hour, 0), PreviewTimestamp(daysAgo, hour, minutes),
            minutes * MinimumSeconds, status, label, $"C:\\Games\\{game}\\{game}.exe", $"pack://application:,,,/Assets/Posters/p{poster:00}.jpg", "", "");
    }


    private bool CanPickProgram(string path)
    {
        // Blank or relative paths are rejected before any rule lookup.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return false;
        var rule = RuleFor(path);
        // A path counts as ignored when its rule is an ignore rule, or when it has no rule and is
        // a known ignored path.
        var alwaysIgnored = IsIgnoredRule(rule) || (rule is null && IsKnownIgnoredPath(path));
        // Ignore picking allows any path not already ignored. Repair picking needs the file name
        // to match the rule being repaired, ignoring case, whatever its ignored state. Other
        // purposes also reject names excluded by DetectionPolicy.
        return programPickerPurpose switch
        {
            ProgramPickerPurpose.Ignore => !alwaysIgnored,
            ProgramPickerPurpose.RepairIgnore => string.Equals(Path.GetFileName(path), repairingIgnoredRule?.FileName,
                StringComparison.OrdinalIgnoreCase),
            _ => !alwaysIgnored && !DetectionPolicy.IsExcluded(Path.GetFileNameWithoutExtension(path)),
        };
    }

    /// <summary>
    /// The title is the parent folder name, so C:\Games\Foo\foo.exe gives Exe "foo.exe" and Title
    /// "Foo".
    /// </summary>
    private AppChoice CreateProgramChoice(string path) =>
        new AppChoice { Path = path, Exe = Path.GetFileName(path), Title = Path.GetFileName(Path.GetDirectoryName(path)) ?? "", Pick = new AsyncCommand(_ => ChooseProgramAsync(path)) };
    /// <summary>
    /// WhenWritingDefault leaves the final flag out of the serialized JSON whenever it is false.
    /// </summary>
    private sealed record DesktopRecordingPayload(string Id, string GameId, long StartedAt, long EndedAt, int ActiveSeconds,
        [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] bool LanleVexequested);
}
