/*
 * Handles the checkpoint features of the main view model: opening a saved checkpoint from the
 * detail panel, choosing and registering a global checkpoint shortcut, and acting when that
 * shortcut fires. Opening a checkpoint tries to take the shared network lock without waiting,
 * sends a checkpointView request, and retries once after a 429. It shows a result only if its own
 * loading placeholder is still on screen. A new shortcut is registered through
 * CheckpointShortcutRegistrationRequested before it is stored and saved, and the previous one is
 * put back if saving fails. When the shortcut fires, the foreground process's active session is
 * cut, queued and opened as a checkpoint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Services;
using Lanlevex.Companion.Updates;

namespace Lanlevex.Companion.ViewModels
{
    public sealed partial class MainViewModel : Observable, IDisposable
    {
        /// <summary>
        /// Null when no checkpoint panel is shown; otherwise it holds a loading placeholder, an
        /// error message, or the loaded checkpoint content.
        /// </summary>
        private SavedCheckpointView savedCheckpoint;
        private ICommand openSavedCheckpointCommand;

        public SavedCheckpointView SavedCheckpoint
        {
            get => savedCheckpoint;
            private set
            {
                // HasSavedCheckpointView is announced only when Set returns true, so both bindings
                // change together.
                if (Set(ref savedCheckpoint, value, nameof(SavedCheckpoint)))
                    Changed(nameof(HasSavedCheckpointView));
            }
        }
        public bool HasSavedCheckpointView => SavedCheckpoint != null;
        /// <summary>
        /// The command is created on first access and reused after that.
        /// </summary>
        public ICommand OpenSavedCheckpointCommand => openSavedCheckpointCommand ??= new AsyncCommand(_ => OpenSavedCheckpointAsync());
        private void ResetSavedCheckpointView() => SavedCheckpoint = null;

        private async Task OpenSavedCheckpointAsync()
        {
            // A checkpoint can only be opened while the detail panel is open. The guard below also
            // ignores repeat clicks while a load is still running.
            var selected = DetailOpen ? Detail : null;
            if (preview || selected == null || !selected.HasSavedCheckpoint || !CanWriteCheckpoints
                || state.Identity == null || SavedCheckpoint?.IsLoading == true)
                return;
            // This instance also works as a token. Later steps compare SavedCheckpoint to it by
            // reference, so a reply is dropped if the view was cleared or replaced during an
            // await.
            var loading = new SavedCheckpointView(true, "", "", "", "", false);
            SavedCheckpoint = loading;
            // WaitAsync(0) tries to take network without waiting. If another network operation
            // holds it, the user gets a message instead of waiting behind the sync.
            if (!await network.WaitAsync(0))
            {
                SavedCheckpoint = new SavedCheckpointView(false, "Sync is in progress. Try opening the checkpoint again in a moment.", "", "", "", false);
                return;
            }
            // The lock taken above is released in the finally block on every way out of this try,
            // including the early returns.
            try
            {
                JsonElement reply;
                // A 429 gets one retry after 1.6 seconds. A second failure, including another 429,
                // goes to the outer handlers.
                try { reply = await api.SendAsync(state, "checkpointView", new { gameId = selected.Id }, stop.Token); }
                catch (ApiException exception) when (exception.Status == 429)
                {
                    await Task.Delay(1600, stop.Token);
                    // The retry is skipped if the view was cleared or replaced during the delay.
                    if (!ReferenceEquals(SavedCheckpoint, loading)) return;
                    reply = await api.SendAsync(state, "checkpointView", new { gameId = selected.Id }, stop.Token);
                }
                if (!ReferenceEquals(SavedCheckpoint, loading)) return;
                var checkpoint = reply.GetProperty("checkpoint");
                // minutes is clamped to 0–1440 and multiplied by 60. A missing or non-integer
                // value gives 0. For example, minutes 90 passes 5400 to Format.Duration.
                var context = Core.Format.Duration((checkpoint.TryGetProperty("minutes", out var minutes)
                    && minutes.ValueKind == JsonValueKind.Number && minutes.TryGetInt32(out var value)
                    ? Math.Clamp(value, 0, 1440) : 0) * 60);
                var date = Text(checkpoint, "playedDate");
                // Context parts are joined with " · ". A score of 4.5 adds " · 4.5/5" and a score
                // of 4 adds " · 4/5". A score of 0 or less is left out.
                if (date.Length > 0) context += $" · {date}";
                if (checkpoint.TryGetProperty("score", out var scoreElement)
                    && scoreElement.ValueKind == JsonValueKind.Number
                    && scoreElement.TryGetDouble(out var score) && score > 0)
                    context += $" · {score:0.#}/5";
                // The spoiler flag is set only when isSpoiler is the JSON literal true; any other
                // value kind counts as not a spoiler.
                SavedCheckpoint = new SavedCheckpointView(false, "", context,
                    Text(checkpoint, "comment"), Text(checkpoint, "nextStep"),
                    checkpoint.TryGetProperty("isSpoiler", out var spoilerElement)
                        && spoilerElement.ValueKind == JsonValueKind.True);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { ResetSavedCheckpointView(); }
            catch (Exception exception) when (exception is ApiException or HttpRequestException or OperationCanceledException
                or JsonException or InvalidOperationException or KeyNotFoundException or IOException or UnauthorizedAccessException or Win32Exception)
            {
                // Errors for a view that has already been replaced are dropped, so they cannot
                // overwrite it.
                if (!ReferenceEquals(SavedCheckpoint, loading)) return;
                // A permission refusal and a 404 get their own wording. Every other listed failure
                // gets a generic try-again message.
                var message = exception is ApiException apiException
                    && apiException.Reason == ApiFailure.CheckpointNotAllowed
                    ? "Allow this computer to view checkpoints in PC Companion on your phone."
                    : exception is ApiException { Status: 404 }
                        ? "This checkpoint is no longer available in your journal."
                        : "Couldn't open the checkpoint. Try again in a moment.";
                SavedCheckpoint = new SavedCheckpointView(false, message, "", "", "", false);
            }
            finally { network.Release(); }
        }

        /// <summary>
        /// The view model only sets its capture flag here. The captured keys come back through
        /// SetCheckpointShortcut or CancelCheckpointShortcutCapture.
        /// </summary>
        public event Action CheckpointShortcutCaptureRequested;
        /// <summary>
        /// The handler returns whether it registered the gesture. It is also called with null when
        /// the shortcut is cleared. With no handler attached, every request counts as failed.
        /// </summary>
        public event Func<CheckpointShortcutGesture, bool> CheckpointShortcutRegistrationRequested;

        public CheckpointShortcutGesture CheckpointShortcut
        {
            get
            {
                var shortcut = state.CheckpointShortcut;
                // A stored gesture that fails IsValid is treated as not set.
                return shortcut?.IsValid == true ? shortcut : null;
            }
        }

        /// <summary>
        /// In preview mode the shortcut is reported as available even without a shortcut host.
        /// </summary>
        public bool CheckpointShortcutAvailable => shortcutHostAvailable || preview;
        public bool CanClearCheckpointShortcut => CheckpointShortcutAvailable && CheckpointShortcut != null;
        public bool IsCapturingCheckpointShortcut => capturingCheckpointShortcut;

        /// <summary>
        /// Order of precedence: unavailable host, then a pending error, then the capture prompt,
        /// then the saved gesture's label.
        /// </summary>
        public string CheckpointShortcutLabel => !CheckpointShortcutAvailable
            ? "Global shortcuts are unavailable in this desktop session."
            : checkpointShortcutError.Length > 0 ? checkpointShortcutError
            : capturingCheckpointShortcut ? "Press a key combination, or Esc to cancel."
            : CheckpointShortcut?.Label ?? "Not set";

        public ICommand ChangeCheckpointShortcutCommand => changeCheckpointShortcutCommand ??= new RelayCommand(_ =>
        {
            // preview is checked again because CheckpointShortcutAvailable is always true in
            // preview.
            if (!CheckpointShortcutAvailable || preview) return;
            capturingCheckpointShortcut = true;
            checkpointShortcutError = "";
            Changed(nameof(CheckpointShortcutLabel));
            CheckpointShortcutCaptureRequested?.Invoke();
        });

        public ICommand ClearCheckpointShortcutCommand => clearCheckpointShortcutCommand ??= new RelayCommand(_ => UpdateCheckpointShortcut(null));

        public void SetCheckpointShortcutHostAvailable(bool available)
        {
            shortcutHostAvailable = available;
            // The saved gesture is registered again each time the host reports availability. A
            // false result leaves shortcutRegistered false and shows the in-use message.
            shortcutRegistered = available && CheckpointShortcut != null
                && CheckpointShortcutRegistrationRequested?.Invoke(CheckpointShortcut) == true;
            checkpointShortcutError = available && CheckpointShortcut != null && !shortcutRegistered
                ? "The saved shortcut is in use. Choose another combination." : "";
            Changed(nameof(CheckpointShortcutAvailable));
            Changed(nameof(CanClearCheckpointShortcut));
            Changed(nameof(CheckpointShortcutLabel));
        }

        public void CancelCheckpointShortcutCapture()
        {
            capturingCheckpointShortcut = false;
            checkpointShortcutError = "";
            Changed(nameof(CheckpointShortcutLabel));
            Changed(nameof(CanClearCheckpointShortcut));
        }

        public void SetCheckpointShortcut(CheckpointShortcutGesture key)
        {
            // Keys that arrive outside a capture are ignored.
            if (!capturingCheckpointShortcut) return;
            if (!key.IsValid)
            {
                checkpointShortcutError = "Use Ctrl, Alt, or Super with a letter, number, or F1–F11.";
                Changed(nameof(CheckpointShortcutLabel));
                return;
            }
            UpdateCheckpointShortcut(key);
        }

        private void UpdateCheckpointShortcut(CheckpointShortcutGesture key)
        {
            // Without a host, nothing is registered or saved and no error is shown; this also
            // makes clearing do nothing.
            if (!shortcutHostAvailable) return;
            // previous is kept so a failed save can restore both the stored gesture and its
            // registration.
            var previous = CheckpointShortcut;
            if (CheckpointShortcutRegistrationRequested?.Invoke(key) != true)
            {
                checkpointShortcutError = "That shortcut is in use. Choose another combination.";
                Changed(nameof(CheckpointShortcutLabel));
                return;
            }
            state.CheckpointShortcut = key;
            try { Save(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
            {
                state.CheckpointShortcut = previous;
                // shortcutRegistered stays false if there was no previous gesture or if
                // re-registering it failed.
                shortcutRegistered = CheckpointShortcutRegistrationRequested?.Invoke(previous) == true && previous != null;
                checkpointShortcutError = "The shortcut could not be saved.";
                Changed(nameof(CheckpointShortcutLabel));
                return;
            }
            // Clearing, where key is null, leaves nothing registered.
            // CancelCheckpointShortcutCapture then ends the capture and refreshes the label and
            // the clear button.
            shortcutRegistered = key != null;
            CancelCheckpointShortcutCapture();
        }

        public void HandleCheckpointShortcut()
        {
            // Does nothing unless a shortcut is registered and the app is connected, and not
            // locked, paused, disposed or capturing a new shortcut.
            if (!shortcutRegistered || !Connected || locked || Paused || disposed || capturingCheckpointShortcut) return;
            var observation = monitor.ObserveForeground();
            if (observation == null) return;
            var process = ProcessRun.Of(observation);
            // Only an unpaused active session whose process matches the foreground observation is
            // used.
            var active = ActiveSessions.FirstOrDefault(item => item.Process == process && !item.Paused);
            var rule = active == null ? null : SessionRule(active);
            // The session's rule must be neither blocked nor provisional, and the tracker's
            // current session must already have a game id.
            if (rule is not { Blocked: false, Provisional: false } || active.Tracker.Current is not { GameId: { Length: > 0 } }) return;
            // A checkpoint editor that is already expanded is left as it is.
            if (activeCheckpointEditor?.Expanded is true) return;
            if (!CanWriteCheckpoints) { ShowInfo("Checkpoint permission needed", "Allow checkpoints for this computer in PC Companion on your phone."); return; }
            if (QueueFull) { ShowInfo("Checkpoint waiting for storage", "Sync this computer before adding another checkpoint."); return; }
            var monotonic = Now();
            var seconds = clock.Elapsed.TotalSeconds;
            // Both Tick calls get the same monotonic time and elapsed seconds, so the tracker sees
            // one consistent moment.
            var ticked = active.Tracker.Tick(observation, state.Rules, monotonic, seconds, false, true, TrackGamesInBackground, true);
            // If Tick returns no finished session, a current session with at least one active
            // second is finished directly so the checkpoint has a recording to attach to.
            var session = ticked ?? (active.Tracker.Current is { ActiveSeconds: >= 1 } ? active.Tracker.Finish() : null);
            if (session is not { GameId: { Length: > 0 } }) { ShowInfo("Play a little longer", "The checkpoint can be opened once your game has started recording."); return; }
            session = session with { LanleVexequested = true };
            // Only the directly finished case gets this second tick; when Tick returned the
            // session itself, it has already run once.
            if (ticked == null) active.Tracker.Tick(observation, state.Rules, monotonic, seconds, false, true, TrackGamesInBackground, true);
            // SampledAt records the elapsed-seconds value used for this cut.
            active.SampledAt = seconds;
            try
            {
                // When Enqueue returns false, the saved seconds stay unchanged and no checkpoint
                // is opened.
                if (Enqueue(session))
                {
                    // The queued seconds are added to the session's saved total before the display
                    // is refreshed.
                    active.SavedSeconds += session.ActiveSeconds;
                    active.Refresh();
                    OpenCheckpoint(session, true);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
            {
                // The display is refreshed even on failure, because the tracker has already been
                // advanced above.
                active.Refresh();
                ShowInfo("Checkpoint unavailable", "Local storage is unavailable. Try again when it is writable.");
            }
        }

        private bool capturingCheckpointShortcut;
        private bool shortcutHostAvailable;
        private bool shortcutRegistered;
        private ICommand changeCheckpointShortcutCommand;
        private ICommand clearCheckpointShortcutCommand;
        /// <summary>
        /// SuggestionSeconds and MinimumSeconds are in seconds. QueueGuard is set ten entries below
        /// QueueLimit.
        /// </summary>
        private const int SuggestionSeconds = 600; private const int MinimumSeconds = 60; private const int QueueLimit = 300;
        private const int QueueGuard = 290; private const long KeepMs = 2_592_000_000; private const int MaxConcurrentDetections = 3;
        /// <summary>
        /// 5 × 60 × 1000 gives 300,000 milliseconds.
        /// </summary>
        private const long LegacyIdentityRetryMs = 5 * 60 * 1000;
        private readonly LocalStore store;
        private readonly CompanionState state;
        private readonly CompanionApi api; private readonly bool preview;
        private readonly UpdateClient updates;
        private readonly IDisposable session;
        private bool ticking; private bool locked; private bool disposed; private bool accountUnavailable;
        private bool toldQueueFull;
        private bool savingBatch;
        private double lastTickAt;
        private (ProcessRun Process, string Path, double Seconds)? seed;
        private long nextSync, nextPoll, nextCodeAttempt, lastSave, lastSyncAt, savedUntil, toastUntil;
        private long nextRunningGamesScan;
        private int failures, rotations;
        private string lastActiveGame; private RecordedSession lastSaved;
        /// <summary>
        /// The pairing screen is the first screen shown.
        /// </summary>
        private PairingCode code; private long codeExpiresAt; private Screen screen = Screen.Pair; private bool showShortCode, codeExpired;
        private Hero hero = Hero.Ready; private bool editingLabel;
        private bool toastVisible, toastRecognized, toastInfo;
        private bool sheetOpen, sheetPickingApp, sheetBusy, sheetCorrection;
        private string sheetSession; private ChoiceItem selectedChoice; private bool sheetRecording;
        private bool settingsOpen;
        private CheckpointEditor activeCheckpointEditor;
        private long deferredAt;
        private int missingCoverRepairRunning;
        private const int RecentShort = 6;
        private bool showAllRecent;
        private bool detailOpen;
        private SessionDetail detail;
        private bool ownershipVisible;
        private bool ownershipLoading;
        private DeviceIdentity ownershipIdentity;
        private ProgramPickerPurpose programPickerPurpose;
        private TrackingRule repairingIgnoredRule;
        private long ignoreRepairGeneration;
        private bool returnToSettings;
        private bool sheetMapping;
        private bool sheetStartsTracking;
        private const int MaxActiveSessions = 10;
        private const int MaxProposals = 12;
        private ActiveSessionItem selectedSession;
        private string rulesManagementKind;
        private string returnToRulesManagementKind;
        private ICommand openIgnoredAppsCommand;
        private ICommand openTrackedGamesCommand;
        private ICommand closeRulesManagementCommand;
        private const int SteamRefreshIntervalMs = 15_000;
        private long steamRefreshAt;
        private long steamLinkExpiresAt;
        private long steamImportWatchUntil;
        private Uri steamSignIn;
        private bool steamKnown;
        private bool steamLinked;
        private bool steamDisconnecting;
        private bool steamBusy;
        private int steamMatched;
        private ICommand steamConnectCommand;
        private ICommand steamSyncCommand;
        private ICommand steamRefreshCommand;
        private string updateMessage;
        private bool updateActionRunning;
        private bool channelChangeRunning;
        private ICommand changeUpdateChannelCommand;

        /// <summary>
        /// With no selected session, code that reads tracker uses emptyTracker instead of getting
        /// null.
        /// </summary>
        private SessionTracker tracker => selectedSession?.Tracker ?? emptyTracker;
    }
}
