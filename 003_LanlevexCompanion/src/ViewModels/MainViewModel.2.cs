/*
 * Holds the state, commands and bound display properties of the companion's main window: pairing
 * (QR code, short code, verification digits), sync status, the home screen's session hero, the
 * saved-session card and the toast. The constructor loads the local store and state, drops unowned
 * sessions when disconnected, and replays recovered sessions through Finished while savingBatch is
 * raised. It then picks the starting screen, creates every command and starts the timers. The
 * two-second monitoring timer and the session watch start only when startMonitoring is true;
 * otherwise the model runs in preview and skips updates, startup repair and the initial Save. Most
 * getters here compute their text from shared state and the clock, and setters raise change events
 * for the flags that depend on them.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Threading;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Services;
using Lanlevex.Companion.Updates;

namespace Lanlevex.Companion.ViewModels;

public sealed partial class MainViewModel : Observable, IDisposable
{
    string checkpointShortcutError = "";
    readonly CatalogApi catalog = new();
    readonly WindowMonitor monitor = new();
    readonly SessionTracker emptyTracker = new();
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Fires every two seconds to run Tick. It is hooked up and started only when the constructor
    /// is asked to monitor.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Fires every second to run UiTick. It starts in preview mode as well, so clocks and
    /// countdowns keep moving.
    /// </summary>
    readonly DispatcherTimer uiTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Delays the catalog search by 450 ms. Its handler stops the timer before awaiting
    /// SearchAsync, so each firing runs exactly one search.
    /// </summary>
    readonly DispatcherTimer searchDelay = new() { Interval = TimeSpan.FromMilliseconds(450) };
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// The count of one admits a single holder at a time.
    /// </summary>
    readonly SemaphoreSlim network = new(1, 1);
    /// <summary>
    /// Keys are compared case-insensitively, so keys differing only in letter case share one entry,
    /// as in the three ignored-identity maps below.
    /// </summary>
    readonly Dictionary<string, (ProcessRun Run, double Seconds)> focus = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> resolving = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Task<ExeDetails>> ignoredIdentityReads = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, long> ignoredIdentityRetryAt = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> ignoredPathIdentities = new(StringComparer.OrdinalIgnoreCase);

    readonly List<WindowObservation> recentApps = [];
    /// <summary>
    /// Keyed by the process run itself, so each run has at most one pending proposal; declined
    /// keeps the runs the user turned down.
    /// </summary>
    readonly Dictionary<ProcessRun, WindowObservation> proposals = [];
    readonly HashSet<ProcessRun> declined = [];
    bool windowVisible = true;
    string qrPayload = "", pairError = "", pairInfo = "";
    string scannedBy = "", scannedDevice = "";
    string verifyDigits = "";
    string labelDraft = "";

    public ObservableCollection<ActiveSessionItem> ActiveSessions { get; } = [];
    public ObservableCollection<RecentItem> Recent { get; } = [];
    public ObservableCollection<AttentionItem> Attention { get; } = [];
    string toastTitle = "", toastSubtitle = "", toastPath = "";
    Cover toastCover = new("Game");
    List<CatalogGame> sheetLocalChoices = [];
    string sheetPath = "", sheetTitle = "", sheetExe = "", sheetHint = "", sheetMessage = "", searchText = "";
    public ObservableCollection<ChoiceItem> Choices { get; } = [];
    public ObservableCollection<AppChoice> AppChoices { get; } = [];
    /// <summary>
    /// Keyed by catalog source together with id, so equal ids from different sources stay separate.
    /// </summary>
    readonly Dictionary<(string source, long id), CatalogGame> hostChoices = [];
    readonly Queue<RecordedSession> deferred = new();
    (string date, int seconds) earlier = ("", 0);
    WeekSummary week = WeekSummary.Empty;
    public ObservableCollection<DayItem> WeekDays { get; } = [];
    public ObservableCollection<WeekItem> WeekGames { get; } = [];
    public ObservableCollection<JumpItem> Shelf { get; } = [];
    string ownershipMessage = "", ownershipSessionId = "";

    /// <summary>
    /// Not readonly, unlike most collections here, so the whole set can be replaced rather than
    /// only cleared.
    /// </summary>
    HashSet<string> ownershipInitialPlatforms = new(StringComparer.OrdinalIgnoreCase);
    HashSet<string> ownershipInitialSelectablePlatforms = new(StringComparer.OrdinalIgnoreCase);
    public ObservableCollection<OwnershipPlatformItem> OwnershipPlatforms { get; } = [];
    public ObservableCollection<RuleItem> IgnoredApps { get; } = [];
    public ObservableCollection<RuleItem> TrackedGames { get; } = [];
    string steamPersona = "", steamSyncStatus = "", steamSyncError = "", steamActionError = "";

    /// <summary>
    /// preview is the inverse of startMonitoring. It is read afterwards to skip the update client,
    /// startup repair, Save and updates?.Start().
    /// </summary>
    public MainViewModel(LocalStore store, CompanionState state, bool startMonitoring = true)
    {
        this.store = store;
        this.state = state;
        api = new CompanionApi(store);
        preview = !startMonitoring;
        // Whenever DetailOpen or Detail changes, the ownership panel closes if the detail view is
        // now closed or shows a session other than ownershipSessionId.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(DetailOpen) or nameof(Detail) && (!DetailOpen || Detail?.Id != ownershipSessionId))
                CloseOwnership();
        };
        // If constructing UpdateClient throws an exception that Installation.Expected accepts,
        // updates stays null, which is why later calls use updates?.
        if (!preview)
            try { updates = new UpdateClient(); updates.StatusChanged += _ => Ui.Post(RefreshUpdateState); }
            catch (Exception ex) when (Installation.Expected(ex)) { }
        // A disconnected companion has no legitimate sessions. Remove stale local
        // sessions from an older/broken state, then continue with a clean ledger.
        if (!Connected) state.ClearUnowned();
        // The flag is true only while recovered sessions are handed to Finished one by one, and is
        // reset right after the loop.
        savingBatch = true;
        foreach (var recovery in state.TakeRecoveries()) Finished(recovery);
        savingBatch = false;
        // Assigned to the field rather than the Screen property, so no change notifications are
        // raised during construction.
        screen = Connected ? Screen.Home : Screen.Pair;
        CancelVerifyCommand = new AsyncCommand(_ => CancelVerifyAsync());
        // Resets the rotation count to zero before asking for a fresh code, so a manual request
        // starts counting again.
        NewCodeCommand = new AsyncCommand(_ => { rotations = 0; return NewCodeAsync(); });
        ToggleShortCodeCommand = new RelayCommand(_ => ShowShortCode = !ShowShortCode);
        PauseCommand = new AsyncCommand(_ => TogglePauseAsync());
        SyncCommand = new AsyncCommand(_ => SyncAsync(true));
        OpenSettingsCommand = new RelayCommand(_ => { CloseRulesManagementIfOpen(); SettingsOpen = true; });
        CloseSettingsCommand = new RelayCommand(_ => { CloseRulesManagementIfOpen(); SettingsOpen = false; });
        OpenUpdatesCommand = new RelayCommand(_ => { SettingsOpen = true; UpdatesSectionRequested?.Invoke(); });
        CheckForUpdatesCommand = new AsyncCommand(_ => CheckForUpdatesAsync());
        RestartForUpdateCommand = new AsyncCommand(_ => RestartForUpdateAsync());
        PickManuallyCommand = new AsyncCommand(_ => OpenAppPickerAsync(ProgramPickerPurpose.Play));
        AddIgnoredAppCommand = new AsyncCommand(_ => OpenAppPickerAsync(ProgramPickerPurpose.Ignore));
        AddTrackedGameCommand = new AsyncCommand(_ => OpenAppPickerAsync(ProgramPickerPurpose.Map));
        PauseActiveSessionCommand = new AsyncCommand(_ => PauseActiveAsync());
        RemoveActiveSessionCommand = new AsyncCommand(_ => RemoveActiveAsync());
        BrowseCommand = new AsyncCommand(_ => BrowseAsync());
        ToastActionCommand = new RelayCommand(_ => ToastAction());
        DismissToastCommand = new RelayCommand(_ => ToastVisible = false);
        CloseSheetCommand = new RelayCommand(_ => CloseSheet());
        ConfirmChoiceCommand = new AsyncCommand(_ => ConfirmChoiceAsync());
        NotAGameCommand = new RelayCommand(_ => NotAGame());
        RequestGameCommand = new AsyncCommand(_ => RequestGameAsync());
        // Does nothing without a selected session; otherwise it opens the picker on the session's
        // executable path with the tracker's current game id.
        WrongGameCommand = new RelayCommand(_ => { if (selectedSession is { } s) OpenGamePicker(s.Observation.Path, true, s.Tracker.Current?.Id, false, false); });
        ShowAllRecentCommand = new RelayCommand(_ => { showAllRecent = true; RefreshLists(); });
        CloseDetailCommand = new RelayCommand(_ => DetailOpen = false);
        DetailWriteCommand = new RelayCommand(_ => DetailWrite());
        DetailCorrectCommand = new RelayCommand(_ => DetailCorrect());
        OpenSavedOwnershipCommand = new AsyncCommand(_ => OpenSavedOwnershipAsync());
        OpenDetailOwnershipCommand = new AsyncCommand(_ => OpenDetailOwnershipAsync());
        SaveOwnershipCommand = new AsyncCommand(_ => SaveOwnershipAsync());
        CloseOwnershipCommand = new RelayCommand(_ => CloseOwnership());
        WriteCheckpointCommand = new RelayCommand(_ => { if (lastSaved != null) OpenCheckpoint(lastSaved, true); });
        EnableStartupCommand = new RelayCommand(_ => AnswerStartup(true));
        DeclineStartupCommand = new RelayCommand(_ => AnswerStartup(false));
        EditLabelCommand = new RelayCommand(_ => { LabelDraft = CurrentRule?.Label ?? ""; EditingLabel = true; });
        SaveLabelCommand = new RelayCommand(_ => SaveLabel());
        DisconnectCommand = new AsyncCommand(_ => DisconnectAsync());
        // Any parameter that is not a string falls back to "Dark".
        SetThemeCommand = new RelayCommand(value => Theme = value as string ?? "Dark");

        searchDelay.Tick += async (_, _) => { searchDelay.Stop(); await SearchAsync(); };
        uiTimer.Tick += (_, _) => UiTick();
        // The session watch passes Suspend and Unlocked as callbacks, and only monitoring
        // instances get it and the Tick timer.
        if (startMonitoring)
        {
            session = Ui.WatchSession(Suspend, Unlocked);
            timer.Tick += Tick;
            timer.Start();
        }
        uiTimer.Start();
        Ui.ApplyTheme(state.Theme);
        RefreshLists();
        if (!preview)
        {
            // Access, security and I/O failures while repairing the startup registration are
            // swallowed so construction can still finish.
            try { Lanlevex.Companion.Services.StartupRegistration.Repair(); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
            Save();
            updates?.Start();
        }
    }

    public event Action<string, string>? Notify;
    public event Action<double>? QrChanged;

    public ICommand CancelVerifyCommand { get; }
    public ICommand NewCodeCommand { get; }
    public ICommand ToggleShortCodeCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand SyncCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand CloseSettingsCommand { get; }
    public ICommand PickManuallyCommand { get; }
    public ICommand BrowseCommand { get; }
    public ICommand ToastActionCommand { get; }
    public ICommand DismissToastCommand { get; }
    public ICommand CloseSheetCommand { get; }
    public ICommand ConfirmChoiceCommand { get; }
    public ICommand NotAGameCommand { get; }
    public ICommand RequestGameCommand { get; }
    public ICommand WrongGameCommand { get; }
    public ICommand WriteCheckpointCommand { get; }
    public ICommand ShowAllRecentCommand { get; }
    public ICommand CloseDetailCommand { get; }
    public ICommand DetailWriteCommand { get; }
    public ICommand DetailCorrectCommand { get; }
    public ICommand EnableStartupCommand { get; }
    public ICommand DeclineStartupCommand { get; }
    public ICommand EditLabelCommand { get; }
    public ICommand SaveLabelCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand SetThemeCommand { get; }

    public Screen Screen
    {
        get => screen;
        // The four Show* flags are raised only when Set reports an actual change of screen.
        private set { if (Set(ref screen, value)) { Changed(nameof(ShowPair)); Changed(nameof(ShowVerify)); Changed(nameof(ShowLinked)); Changed(nameof(ShowHome)); } }
    }
    public bool ShowPair => Screen == Screen.Pair;
    public bool ShowVerify => Screen == Screen.Verify;
    public bool ShowLinked => Screen == Screen.Linked;
    public bool ShowHome => Screen == Screen.Home;
    public bool Connected => state.Identity?.Connected == true;
    public bool WindowVisible
    {
        get => windowVisible;
        // This setter raises no change notification of its own.
        set
        {
            windowVisible = value;
            // Showing the window while disconnected and without a code resets nextCodeAttempt to
            // zero.
            if (value && !Connected && code == null)
            {
                // Resume regeneration immediately after restoring the same view.
                nextCodeAttempt = 0;
            }
        }
    }
    public string QrPayload
    {
        get => qrPayload;
        private set { if (Set(ref qrPayload, value)) QrVisibilityChanged(); }
    }
    /// <summary>
    /// Needs both a non-empty payload and a live code, so an expired code hides the QR card and the
    /// short code alike.
    /// </summary>
    public bool HasQr => QrPayload.Length > 0 && !CodeExpired;
    public bool ShowQrCard => HasQr && !ShowShortCode;
    public bool ShowCodeText => HasQr && ShowShortCode;

    void QrVisibilityChanged()
    {
        Changed(nameof(HasQr));
        Changed(nameof(ShowQrCard));
        Changed(nameof(ShowCodeText));
    }
    public string ShortCode => code?.DisplayShortCode ?? "";
    public bool ShowShortCode
    {
        get => showShortCode;
        set { if (Set(ref showShortCode, value)) { Changed(nameof(ShortCodeToggleLabel)); QrVisibilityChanged(); } }
    }
    public string ShortCodeToggleLabel => ShowShortCode ? "Show the QR code" : "Can't scan? Use a short code";
    public string QrCountdown
    {
        get
        {
            // The remaining milliseconds are clamped at zero and rounded up. For example, 12,300
            // ms left gives 12.3 s, which shows as 13 seconds, and a past expiry shows zero.
            var seconds = Math.Max(0L, codeExpiresAt - Now()) / 1000d;
            return Format.Countdown((int)Math.Ceiling(seconds));
        }
    }
    public bool CodeExpired
    {
        get => codeExpired;
        private set { if (Set(ref codeExpired, value)) QrVisibilityChanged(); }
    }
    public string PairError
    {
        get => pairError;
        private set { if (Set(ref pairError, value)) Changed(nameof(HasPairError)); }
    }
    public bool HasPairError => PairError.Length > 0;
    public string PairInfo
    {
        get => pairInfo;
        private set { if (Set(ref pairInfo, value)) Changed(nameof(HasPairInfo)); }
    }
    public bool HasPairInfo => PairInfo.Length > 0;
    public string ScannedBy
    {
        get => scannedBy;
        private set => Set(ref scannedBy, value);
    }
    public string ScannedDevice
    {
        get => scannedDevice;
        private set => Set(ref scannedDevice, value);
    }
    public string VerifyDigits
    {
        get => verifyDigits;
        private set { if (Set(ref verifyDigits, value)) { Changed(nameof(VerifyFirst)); Changed(nameof(VerifySecond)); } }
    }
    /// <summary>
    /// The digits are split after the third character, so "482913" yields "4","8","2" here and
    /// "9","1","3" in VerifySecond. Fewer than three digits leave VerifySecond empty.
    /// </summary>
    public IReadOnlyList<string> VerifyFirst => VerifyDigits.Take(3).Select(c => c.ToString()).ToArray();
    public IReadOnlyList<string> VerifySecond => VerifyDigits.Skip(3).Select(c => c.ToString()).ToArray();
    /// <summary>
    /// Unlike QrCountdown, this uses integer division, which truncates: 12,300 ms left shows as 12
    /// seconds.
    /// </summary>
    public string VerifyExpires => "Request expires in " + Format.Countdown((int)Math.Max(0, (codeExpiresAt - Now()) / 1000));
    public string AccountName => state.AccountName.Length > 0 ? "@" + state.AccountName : "Your Lanlevex account";
    /// <summary>
    /// Uses the first letter of the account name in upper case, or "C" when the name is empty.
    /// </summary>
    public string AccountInitial => state.AccountName.Length > 0 ? state.AccountName[..1].ToUpperInvariant() : "C";
    public string? AccountAvatarUrl => state.AccountAvatarUrl;
    public int AccountAvatarRefresh { get; private set; }
    public string SyncText
    {
        // The checks are ordered by priority, so a connected account with pending sessions and
        // failed syncs still reports the pending count. One pending session reads "1 session
        // waiting to sync", and two read "2 sessions waiting to sync".
        get
        {
            if (!Connected) return "Not connected";
            if (accountUnavailable) return "Account unavailable · play time is saved here";
            if (QueueFull) return "Offline storage is full · connect to sync";
            if (state.Pending.Count > 0) return $"{state.Pending.Count} session{(state.Pending.Count == 1 ? "" : "s")} waiting to sync";
            if (failures > 0) return "Offline · your play time is saved here";
            return lastSyncAt > 0 ? "Synced " + Format.Ago(lastSyncAt, Now()) : "Ready";
        }
    }
    /// <summary>
    /// Pending sessions alone do not make sync unhealthy; only failures, an unavailable account or
    /// a full queue do.
    /// </summary>
    public bool SyncHealthy => failures == 0 && !accountUnavailable && !QueueFull;
    /// <summary>
    /// Either the pending list or the unresolved list reaching QueueGuard is enough to count the
    /// queue as full.
    /// </summary>
    bool QueueFull => state.Pending.Count >= QueueGuard || state.Unresolved.Count >= QueueGuard;
    public bool Paused => state.Paused;
    public string PauseLabel => Paused ? "Resume tracking" : "Pause tracking";

    public Hero Hero
    {
        get => hero;
        // Each change of hero state raises all four Hero* flags, because exactly one of them flips
        // on and another flips off.
        private set { if (Set(ref hero, value)) { Changed(nameof(HeroReady)); Changed(nameof(HeroPlaying)); Changed(nameof(HeroSaved)); Changed(nameof(HeroPaused)); } }
    }
    public bool HeroReady => Hero == Hero.Ready;
    public bool HeroPlaying => Hero == Hero.Playing;
    public bool HeroSaved => Hero == Hero.Saved;
    public bool HeroPaused => Hero == Hero.Paused;
    /// <summary>
    /// Looked up again on every read from the selected session's executable path; it is null when
    /// no session is selected.
    /// </summary>
    private TrackingRule? CurrentRule => selectedSession is { } selected ? RuleFor(selected.Observation.Path) : null;
    /// <summary>
    /// A rule's non-empty game name wins over the tracker's current game name, and the result is
    /// empty when neither exists.
    /// </summary>
    public string CurrentTitle => CurrentRule?.GameName is { Length: > 0 } name ? name : tracker.Current?.GameName ?? "";
    public Cover CurrentCover => new(CurrentTitle.Length > 0 ? CurrentTitle : "Game", CurrentRule?.CoverUrl);
    public bool CurrentNeedsGame => CurrentRule?.Provisional == true;
    public bool CurrentHasGame => CurrentRule is { Provisional: false };
    /// <summary>
    /// The arms are tested in order, so a provisional rule always shows the choose prompt. The
    /// PerSession text appears only when the rule's source matched none of the listed sources.
    /// </summary>
    public string CurrentMatchText => CurrentRule switch
    {
        null => "",
        { Provisional: true } => "Choose the game to get a checkpoint suggestion",
        { Source: "gog" } => "Exact match · GOG install",
        { Source: "steam" } => "Exact match · Steam install",
        { Source: "community" or "verified" } => "Recognized by the Lanlevex community",
        { Source: "name" or "strong" } => "Matched by name and publisher",
        { PerSession: true } => "Chosen for this sitting",
        { Source: "you" } => "Your match · remembered",
        _ => "Remembered on this PC"
    };
    public string CurrentLabel => CurrentRule?.Label ?? "";
    public bool HasCurrentLabel => CurrentLabel.Length > 0;

    /// <summary>
    /// The whole session time shown on the clock, as opposed to DisplaySegmentSeconds, which is
    /// only the current segment and feeds the sitting total.
    /// </summary>
    double DisplaySeconds => selectedSession is { } selected ? SessionDisplaySeconds(selected) : 0;

    double DisplaySegmentSeconds => selectedSession is { } selected ? CurrentSegmentSeconds(selected) : 0;

    public string Clock => Format.Clock((int)DisplaySeconds);
    /// <summary>
    /// Adds the earlier seconds to the current segment, so an earlier 240 s plus a 180 s segment
    /// counts as a 420 s sitting.
    /// </summary>
    double SittingSeconds => DisplaySegmentSeconds + EarlierSeconds;
    /// <summary>
    /// Progress toward 600 seconds, capped at 1. For example, 300 s gives 0.5 and 900 s gives 1.
    /// </summary>
    public double ThresholdFraction => Math.Min(1, SittingSeconds / 600);
    public bool ThresholdReached => SittingSeconds >= 600;

    public string ThresholdText
    {
        get
        {
            // A session still waiting for its game choice shows the choose prompt before any
            // countdown.
            if (CurrentNeedsGame) return "Choose the game and this time is kept";
            if (!ThresholdReached) return "Checkpoint suggestion unlocks in " + Format.Countdown(SuggestionSeconds - (int)SittingSeconds);
            return "Checkpoint suggestion will be sent when you finish";
        }
    }
    public bool IsCounting => tracker.IsCounting;

    public string PlayingStatus
    {
        get
        {
            // A paused session always reads TRACKING PAUSED. Otherwise the tracker's counting flag
            // separates active play from losing focus.
            if (!(selectedSession?.Paused ?? false))
                return tracker.IsCounting ? "NOW PLAYING" : "PAUSED WHILE OUT OF FOCUS";
            return "TRACKING PAUSED";
        }
    }

    public string SavedTitle => lastSaved?.GameName ?? "";
    public string SavedDuration => lastSaved?.Duration ?? "";
    /// <summary>
    /// Compares the saved session's sitting length from state against SuggestionSeconds.
    /// </summary>
    public bool SavedSuggests => lastSaved is { } s && state.SittingSeconds(s) >= SuggestionSeconds;
    /// <summary>
    /// Also requires that no history entry with the saved session's id already has a checkpoint
    /// saved, so the write offer disappears once one exists.
    /// </summary>
    public bool SavedCanWrite => SavedSuggests && CanWriteCheckpoints && !state.History.Any(item => item.Id == lastSaved?.Id && CheckpointSaved(item));
    /// <summary>
    /// Covers suggestion-worthy sittings when checkpoints cannot be written here.
    /// </summary>
    public bool SavedOnPhone => SavedSuggests && !CanWriteCheckpoints;

    public bool EditingLabel
    {
        get => editingLabel;
        set => Set(ref editingLabel, value);
    }
    public string LabelDraft
    {
        get => labelDraft;
        set => Set(ref labelDraft, value);
    }

    /// <summary>
    /// The "show all" link appears only while the list is collapsed and history has more than six
    /// entries.
    /// </summary>
    public bool HasMoreRecent => !showAllRecent && state.History.Count > 6;
    public bool HasRecent => Recent.Count > 0;
    public bool HasAttention => Attention.Count > 0;

    public bool ToastVisible
    {
        get => toastVisible;
        private set => Set(ref toastVisible, value);
    }
    public string ToastTitle
    {
        get => toastTitle;
        private set => Set(ref toastTitle, value);
    }
    public string ToastSubtitle
    {
        get => toastSubtitle;
        private set => Set(ref toastSubtitle, value);
    }
    public Cover ToastCover
    {
        get => toastCover;
        private set => Set(ref toastCover, value);
    }
}
