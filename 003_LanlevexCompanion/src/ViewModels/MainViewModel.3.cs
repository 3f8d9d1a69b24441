/*
 * Holds the view model's bindable state for the recognized-game toast, the game-picking sheet and
 * the settings panel, and drives the periodic work behind them. Tick runs on a timer. While not
 * connected it only advances pairing. Once connected it snapshots rules and excluded paths,
 * observes windows and scans processes on a worker through Task.Run, then applies the results
 * through Detect, SampleSessions, ConsiderSession and ResolveAsync and schedules saves and syncs.
 * Pairing shares the fields code, codeExpiresAt, nextPoll and nextCodeAttempt across NewCodeAsync,
 * PollAsync, PairingTick and CancelVerifyAsync. Network requests take the network gate with a zero
 * wait, so background calls are skipped, not queued, while another call holds it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Services;
using Lanlevex.Companion.Updates;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;

namespace Lanlevex.Companion.ViewModels;

/// <summary>
/// The whole window-side brain: pairing, heartbeat, window sampling, game
/// detection and the detected-game prompt.
/// </summary>
public sealed partial class MainViewModel : Observable, IDisposable
{
  /// <summary>
  /// ToastKind and ToastActionLabel both read this flag, so they are notified when Set reports a
  /// change.
  /// </summary>
  public bool ToastRecognized
  {
    get => toastRecognized;
    private set
    {
      if (Set(ref toastRecognized, value, nameof(ToastRecognized)))
      {
        Changed(nameof(ToastKind));
        Changed(nameof(ToastActionLabel));
      }
    }
  }

  /// <summary>
  /// ToastInfo takes precedence: an info toast reads "LANLEVEX" whether or not a game was
  /// recognized.
  /// </summary>
  public string ToastKind => ToastInfo ? "LANLEVEX" : ToastRecognized ? "GAME RECOGNIZED" : "NEEDS A GAME";

  /// <summary>
  /// An info toast has no action button, so changing this flag also notifies ToastHasAction and
  /// ToastKind.
  /// </summary>
  public bool ToastInfo
  {
    get => toastInfo;
    private set
    {
      if (Set(ref toastInfo, value, nameof(ToastInfo)))
      {
        Changed(nameof(ToastKind));
        Changed(nameof(ToastHasAction));
      }
    }
  }

  public bool ToastHasAction => !ToastInfo;

  public string ToastActionLabel => ToastRecognized ? "Not this game" : "Choose";

  public bool SheetOpen
  {
    get => sheetOpen;
    private set => Set(ref sheetOpen, value, nameof(SheetOpen));
  }

  /// <summary>
  /// The sheet has two modes, picking an app or picking a game, and SheetPickingGame is always the
  /// inverse of this flag, so both notify together.
  /// </summary>
  public bool SheetPickingApp
  {
    get => sheetPickingApp;
    private set
    {
      if (Set(ref sheetPickingApp, value, nameof(SheetPickingApp))) Changed(nameof(SheetPickingGame));
    }
  }

  public bool SheetPickingGame => !SheetPickingApp;

  public bool SheetBusy
  {
    get => sheetBusy;
    private set => Set(ref sheetBusy, value, nameof(SheetBusy));
  }

  public string SheetTitle
  {
    get => sheetTitle;
    private set => Set(ref sheetTitle, value, nameof(SheetTitle));
  }

  public string SheetExe
  {
    get => sheetExe;
    private set => Set(ref sheetExe, value, nameof(SheetExe));
  }

  public string SheetHint
  {
    get => sheetHint;
    private set => Set(ref sheetHint, value, nameof(SheetHint));
  }

  /// <summary>
  /// HasSheetMessage is derived from Length, so this property must hold an empty string, not null,
  /// when there is no message.
  /// </summary>
  public string SheetMessage
  {
    get => sheetMessage;
    private set
    {
      if (Set(ref sheetMessage, value, nameof(SheetMessage))) Changed(nameof(HasSheetMessage));
    }
  }

  public bool HasSheetMessage => SheetMessage.Length > 0;

  /// <summary>
  /// Excluding is offered only while not recording, so SheetCanExclude is notified with this flag.
  /// </summary>
  public bool SheetRecording
  {
    get => sheetRecording;
    private set
    {
      if (Set(ref sheetRecording, value, nameof(SheetRecording))) Changed(nameof(SheetCanExclude));
    }
  }

  public bool SheetCanExclude => !SheetRecording;

  public bool HasChoices => Choices.Count > 0;

  /// <summary>
  /// The empty state requires SheetBusy to be false, so a list still loading is not shown as empty.
  /// </summary>
  public bool NoChoices => Choices.Count == 0 && !SheetBusy;

  /// <summary>
  /// The header switches on the trimmed text: "  a " trims to one character, so it reads
  /// "Suggestions" when choices exist and is empty otherwise, while "ab" reads "Search results".
  /// </summary>
  public string ChoicesHeader => SearchText.Trim().Length >= 2 ? "Search results" : Choices.Count > 0 ? "Suggestions" : "";

  /// <summary>
  /// The setter runs no query itself. It only restarts searchDelay, and the search runs from that
  /// timer once typing settles.
  /// </summary>
  public string SearchText
  {
    get => searchText;
    set
    {
      if (Set(ref searchText, value, nameof(SearchText)))
      {
        // Restart the debounce so the search runs once typing settles.
        searchDelay.Stop();
        searchDelay.Start();
        Changed(nameof(ChoicesHeader));
      }
    }
  }

  /// <summary>
  /// The previous item's Selected flag is cleared before the new one is marked, so through this
  /// setter at most one item shows as selected. Setting the same item again clears and then
  /// re-marks it, and notifies regardless.
  /// </summary>
  public ChoiceItem? SelectedChoice
  {
    get => selectedChoice;
    private set
    {
      if (selectedChoice is not null) selectedChoice.Selected = false;
      selectedChoice = value;
      if (value is not null) value.Selected = true;
      Changed(nameof(SelectedChoice));
      Changed(nameof(ConfirmLabel));
      Changed(nameof(CanConfirm));
    }
  }

  public bool CanConfirm => SelectedChoice is not null && !SheetBusy;

  /// <summary>
  /// The label has three cases: nothing selected, a new game ("Add &amp; track"), or an existing
  /// title passed through Shorten with a limit of 22.
  /// </summary>
  public string ConfirmLabel => SelectedChoice is null ? "Choose a game"
    : SelectedChoice.IsNew ? "Add & track"
    : "Track " + Shorten(SelectedChoice.Title, 22);

  /// <summary>
  /// Side effects run only when Set reports a change. Opening refreshes the rules and resets
  /// steamRefreshAt to 0. Closing shuts rules management and abandons any shortcut capture in
  /// progress.
  /// </summary>
  public bool SettingsOpen
  {
    get => settingsOpen;
    set
    {
      if (!Set(ref settingsOpen, value, nameof(SettingsOpen))) return;
      if (value)
      {
        RefreshRules();
        steamRefreshAt = 0;
        return;
      }
      CloseRulesManagementIfOpen();
      if (IsCapturingCheckpointShortcut) CancelCheckpointShortcutCapture();
    }
  }

  /// <summary>
  /// There is no equality check, so every assignment reapplies the theme, saves, and notifies all
  /// four radio flags.
  /// </summary>
  public string Theme
  {
    get => state.Theme;
    set
    {
      state.Theme = value;
      Ui.ApplyTheme(value);
      Save();
      Changed(nameof(Theme));
      Changed(nameof(ThemeDark));
      Changed(nameof(ThemeLight));
      Changed(nameof(ThemeOled));
      Changed(nameof(ThemeAuto));
    }
  }

  /// <summary>
  /// Reapplies only while "Auto" is chosen, so an explicit theme is never replaced when Windows
  /// changes its own.
  /// </summary>
  public void FollowWindowsTheme()
  {
    if (ThemeAuto) Ui.ApplyTheme("Auto");
  }

  public double WindowWidth => state.WindowWidth;

  public double WindowHeight => state.WindowHeight;

  /// <summary>
  /// Changes under one unit in both dimensions are ignored: 800×600 to 800.4×600.6 does not save.
  /// Preview mode never saves. The listed storage errors are reported, not thrown.
  /// </summary>
  public void RememberSize(double width, double height)
  {
    if (preview || Math.Abs(width - state.WindowWidth) < 1 && Math.Abs(height - state.WindowHeight) < 1) return;
    state.WindowWidth = width;
    state.WindowHeight = height;
    try
    {
      Save();
    }
    catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
    {
      Report(error);
    }
  }

  public bool ThemeDark => state.Theme == "Dark";

  public bool ThemeLight => state.Theme == "Light";

  public bool ThemeOled => state.Theme == "OLED";

  public bool ThemeAuto => state.Theme == "Auto";

  /// <summary>
  /// The value is read live from StartupRegistration, not from state. The setter notifies even when
  /// the write failed, so the toggle re-reads the real registration.
  /// </summary>
  public bool StartWithWindows
  {
    get => !preview && StartupRegistration.Enabled;
    set
    {
      if (preview) return;
      try
      {
        StartupRegistration.Enabled = value;
      }
      catch (Exception error) when (error is UnauthorizedAccessException or SecurityException or IOException)
      {
        Report(error);
      }
      Changed(nameof(StartWithWindows));
      Changed(nameof(StartMinimized));
      Changed(nameof(ShowStartupQuestion));
    }
  }

  /// <summary>
  /// The setting only counts while startup registration is on. If saving fails, the in-memory value
  /// is reverted so it matches what is stored.
  /// </summary>
  public bool StartMinimized
  {
    get => StartWithWindows && state.StartMinimized;
    set
    {
      if (!StartWithWindows || state.StartMinimized == value) return;
      var previous = state.StartMinimized;
      state.StartMinimized = value;
      try
      {
        Save();
      }
      catch (Exception error) when (Installation.Expected(error))
      {
        state.StartMinimized = previous;
        Report(error);
        ShowInfo("Startup setting unavailable", "Your previous startup setting was kept.");
      }
      Changed(nameof(StartMinimized));
    }
  }

  /// <summary>
  /// Zeroing nextRunningGamesScan makes the next watching tick scan running games at once instead
  /// of waiting out the 4000 interval.
  /// </summary>
  public bool TrackGamesInBackground
  {
    get => state.TrackGamesInBackground;
    set
    {
      if (state.TrackGamesInBackground == value) return;
      state.TrackGamesInBackground = value;
      nextRunningGamesScan = 0;
      Save();
      Changed(nameof(TrackGamesInBackground));
    }
  }

  public bool HelpImproveMatching
  {
    get => state.HelpImproveMatching;
    set
    {
      state.HelpImproveMatching = value;
      Save();
      Changed(nameof(HelpImproveMatching));
    }
  }

  public bool CanUpdate => updates?.Managed ?? false;

  /// <summary>
  /// Expected installation errors are swallowed. RefreshUpdateState runs either way, so the toggle
  /// reflects what the updater actually holds.
  /// </summary>
  public bool AutomaticUpdates
  {
    get => updates?.Enabled ?? false;
    set
    {
      try
      {
        updates?.SetEnabled(value);
      }
      catch (Exception error) when (Installation.Expected(error)) { }
      RefreshUpdateState();
    }
  }

  public string ComputerName => state.ComputerName;

  public static string StartupLabel => "Start with Windows";

  /// <summary>
  /// ToString(3) gives major.minor.build, e.g. "1.4.2". If the version is null, the text ends after
  /// the product name.
  /// </summary>
  public string VersionText => "Lanlevex Companion " + typeof(MainViewModel).Assembly.GetName().Version?.ToString(3);

  /// <summary>
  /// Chooses the explicitly selected session first, then the first counting one, then any. With
  /// none, the text falls back to the paused, ready or disconnected state in that order.
  /// </summary>
  public string TrayText
  {
    get
    {
      var session = selectedSession
                    ?? ActiveSessions.FirstOrDefault(item => item.IsCounting)
                    ?? ActiveSessions.FirstOrDefault();
      if (session is null) return Paused ? "Tracking paused" : Connected ? "Ready to track" : "Not connected";
      return "Playing " + Shorten(session.Title, 30) + " · " + session.Clock;
    }
  }

  /// <summary>
  /// Unpaired, this mints the first pairing code. Paired, it schedules the first sync 1500 ahead
  /// and starts cover repair without awaiting it.
  /// </summary>
  public async Task InitializeAsync()
  {
    if (preview) return;
    if (!Connected)
    {
      await NewCodeAsync();
    }
    else
    {
      nextSync = Now() + 1500;
      RepairMissingCoversAsync();
    }
  }

  /// <summary>
  /// This is an async void timer handler. The await lets the timer fire again mid-run, so ticking
  /// blocks overlapping passes.
  /// </summary>
  async void Tick(object sender, EventArgs args)
  {
    if (ticking || disposed) return;
    ticking = true;
    try
    {
      if (!Connected) { PairingTick(); return; }
      // The rules are copied to an array because the worker closure enumerates them off this
      // thread.
      var rules = state.Rules.ToArray();
      var watching = !locked && !Paused && !QueueFull;
      // Paths that must never be proposed: those with a rule, and ignored
      // programs.
      var known = new HashSet<string>(rules.Select(r => r.Path), StringComparer.OrdinalIgnoreCase);
      known.UnionWith(ignoredPathIdentities.Where(entry => IsIgnoredIdentity(entry.Value)).Select(entry => entry.Key));
      // Copies resolving for the worker for the same reason, and uses the same case-insensitive
      // comparison as the path sets.
      var busy = new HashSet<string>(resolving, StringComparer.OrdinalIgnoreCase);
      // These process runs are checked for exit: live sessions, pending proposals and declined
      // ones, with duplicates removed.
      var processes = ActiveSessions.Select(item => item.Process)
        .Concat(proposals.Keys)
        .Concat(declined)
        .Distinct()
        .ToArray();
      // Already tracked, or proposed without a settled rule: the running-games
      // scan leaves these out.
      var exclude = ActiveSessions.Select(item => item.Observation.Path)
        .Concat(proposals.Values.Where(item => { var r = RuleFor(item.Path); return r == null || r.Provisional || r.PerSession; }).Select(item => item.Path))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
      // Running-game scans are spaced at least 4000 apart: a scan at 10000 sets the next one for
      // 14000.
      var scanRunningGames = watching && Now() >= nextRunningGamesScan;
      if (scanRunningGames) nextRunningGamesScan = Now() + 4000;
      // The identity and uid are captured before the await, so results can be dropped if pairing
      // changed while the worker ran.
      var identity = state.Identity;
      var uid = identity?.Uid;
      // When not watching, the results are empty values, so the steps after the await still run
      // without special cases.
      var (foreground, concrete, signals, aliveProcesses, runningGames, running) = watching
        ? await Task.Run(() =>
        {
          var (observed, concreteWindow) = monitor.Observe(rules);
          // Exe signals are computed only for a window whose path has no rule, is not ignored and
          // is not already resolving.
          var unknownExe = concreteWindow is not null && !known.Contains(concreteWindow.Path) && !busy.Contains(concreteWindow.Path)
            ? ExeInspector.Signals(concreteWindow.Path, concreteWindow.Fullscreen)
            : null;
          var seen = observed is null ? default : ProcessRun.Of(observed);
          // Keeps the runs, other than the one just observed, for which IsRunning returns false.
          var aliveProcesses = processes.Where(p => p != seen && !WindowMonitor.IsRunning(p.Pid, p.StartedAt)).ToHashSet();
          var runningGames = !scanRunningGames ? System.Array.Empty<WindowObservation>()
            : WindowMonitor.FindRunningGames(rules, exclude, MaxProposals);
          // Games not known yet, looked up no more than three at a time
          // alongside the resolutions already in flight.
          IReadOnlyList<WindowObservation> running = System.Array.Empty<WindowObservation>();
          // Discovery fills the free resolution slots. With one lookup in flight it asks for at
          // most two more, and adds busy and current-window paths to known so they are not
          // returned again.
          if (scanRunningGames && busy.Count < 3)
          {
            known.UnionWith(busy);
            if (concreteWindow is not null) known.Add(concreteWindow.Path);
            running = WindowMonitor.DiscoverRunningGames(known, 3 - busy.Count);
          }
          return (observed, concreteWindow, unknownExe, aliveProcesses, runningGames, running);
        }, stop.Token)
        : (null, null, null, new HashSet<ProcessRun>(), System.Array.Empty<WindowObservation>(), System.Array.Empty<WindowObservation>());
      // Results are discarded if the model was disposed, disconnected, or re-paired during the
      // await.
      if (disposed || !Connected || identity != state.Identity || state.Identity?.Uid != uid) return;
      // This clock is in seconds, while Now() values here take millisecond offsets, as SetCode's
      // division by 1000 shows.
      var now = clock.Elapsed.TotalSeconds;
      // toldQueueFull makes the full-storage notice appear once per episode, and it is rearmed
      // after the queue drains.
      if (QueueFull && !toldQueueFull) { toldQueueFull = true; ShowInfo("Tracking is on hold", "Offline storage is full. Connect to the internet to sync."); }
      else if (!QueueFull) toldQueueFull = false;
      if (QueueFull && HasActiveSessions)
      {
        // Over the storage limit: nothing more may be tracked or queued, so
        // everything in progress is closed rather than grown without bound.
        FinishAllSessions(true);
        Save();
      }
      else if (!locked && !Paused)
      {
        RememberApp(concrete);
        // The elapsed focus time is clamped to 0–5 seconds, so a 12-second gap, such as after
        // sleep, adds only 5.
        if (concrete is not null && signals is not null) Detect(concrete, signals, Math.Clamp(now - lastTickAt, 0, 5));
        SampleSessions(foreground, concrete, aliveProcesses, now);
        foreach (var game in runningGames) ConsiderSession(game, Now(), now);
        // The cap of three is rechecked per item, and items that gained a rule meanwhile are
        // skipped.
        foreach (var item in running)
          if (resolving.Count < 3 && RuleFor(item.Path) is null)
            ResolveAsync(item, 0);
      }
      lastTickAt = now;
      // The game being played changed since the last sync: bring the next
      // sync forward instead of waiting out the ordinary heartbeat.
      var active = PresenceSession?.GameId;
      // Math.Min keeps an earlier scheduled sync from being pushed later. An unchanged game leaves
      // nextSync alone.
      if (active != lastActiveGame)
      {
        nextSync = Math.Min(nextSync, Now() + 15_000);
        lastActiveGame = active;
      }
      // Saves at least every 15000 even without other changes. The sync is started without
      // awaiting it.
      if (Now() - lastSave >= 15_000) Save();
      UpdateHero();
      if (Now() >= nextSync) SyncAsync(false);
    }
    catch (OperationCanceledException) { }
    catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
    {
      // Local storage failed: pause all tracking instead of failing on every
      // tick.
      state.Paused = true;
      ShowInfo("Tracking paused", "Local storage is unavailable. Your saved recordings are kept.");
      UpdateHero();
    }
    catch (Exception error)
    {
      Report(error); // transient — sampling resumes on the next tick
    }
    finally { ticking = false; }
  }

  /// <summary>
  /// Periodic UI work: countdowns, the hero's playing clock, and hiding the
  /// toast.
  /// </summary>
  void UiTick()
  {
    if (disposed) return;
    // Countdowns are refreshed only while a pairing or verification screen is up.
    if (ShowPair || ShowVerify) { Changed(nameof(QrCountdown)); Changed(nameof(VerifyExpires)); }
    // The clock, threshold and totals text are re-notified each pass only while a game is playing.
    if (HeroPlaying)
    {
      foreach (var item in ActiveSessions) item.RefreshClock();
      Changed(nameof(Clock));
      Changed(nameof(ThresholdFraction));
      Changed(nameof(ThresholdText));
      Changed(nameof(ThresholdReached));
      Changed(nameof(TodayText));
      Changed(nameof(GameTotalText));
    }
    if (ToastVisible && Now() >= toastUntil) ToastVisible = false;
    if (HeroSaved && Now() >= savedUntil) UpdateHero();
    // A deferred checkpoint waits while locked and until deferredAt has passed.
    if (deferred.Count > 0 && !locked && Now() >= deferredAt) ShowDeferredCheckpoint();
    SteamSettingsTick();
    Changed(nameof(TrayText));
  }

  // --- pairing ------------------------------------------------------------

  void PairingTick()
  {
    // Now() is read once, so every comparison in this pass uses the same instant.
    var now = Now();
    if (code is null)
    {
      // No code: mint one when due, while the window is visible or before the
      // first rotation.
      if (now >= nextCodeAttempt && (WindowVisible || rotations == 0)) NewCodeAsync();
      return;
    }
    // The code is rotated 2500 before it expires, so the shown code never lapses while visible.
    // rotations caps this at 15 before the code is left to lapse.
    if (Screen == Screen.Pair && now >= codeExpiresAt - 2500)
    {
      if (WindowVisible && rotations < 15)
      {
        rotations++;            // visible and awaiting approval: show a fresh one
        NewCodeAsync();
        return;
      }
      // Hidden, or rotated too often: let the code lapse. No new code, no
      // poll until the window is shown again.
      code = null;
      CodeExpired = true;
      QrPayload = "";
      return;
    }
    // The verification screen uses the exact expiry, which PollAsync may have replaced with the
    // phone's own.
    if (Screen == Screen.Verify && now >= codeExpiresAt)
    {
      // The user sat on the phone's verification screen too long.
      code = null;
      Screen = Screen.Pair;
      PairInfo = "The approval took too long. Here's a fresh code.";
      nextCodeAttempt = 0;
      return;
    }
    // Polling is every 3000 while the window is visible and every 10000 while it is hidden.
    if (now >= nextPoll)
    {
      nextPoll = now + (WindowVisible ? 3000 : 10_000);
      PollAsync();
    }
  }

  static string OperatingSystem()
  {
    // RuntimeInformation reports "Windows 10.0.xxxxx" for Windows 10 and 11
    // alike; the build number is the only reliable way to tell them apart.
    return Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10";
  }

  /// <summary>
  /// The return happens before try, so Release runs only after the gate was actually taken. An
  /// identity is created and saved first, because the pair request is sent for it.
  /// </summary>
  async Task NewCodeAsync()
  {
    // Like polling, asking for a code only runs while the network is free.
    if (!await network.WaitAsync(0)) return;
    try
    {
      if (state.Identity is null)
      {
        state.Identity = CompanionApi.NewIdentity();
        Save();
      }
      var next = PairingCode.Create();
      var response = await api.SendAsync(state, "pair", new
      {
        secretHash = next.SecretHash, shortHash = next.ShortHash, computerName = state.ComputerName, operatingSystem = OperatingSystem()
      }, stop.Token);
      SetCode(next, response.GetProperty("expiresAt").GetInt64());
    }
    catch (ApiException error)
    {
      // A failed request leaves no code, so a rotation waits like a first code does.
      code = null; QrPayload = "";
      PairError = error.Message;
      // The server sets the delay: a PairingRetrySeconds of 30 makes the next attempt 30000 later.
      nextCodeAttempt = Now() + error.PairingRetrySeconds * 1000L;
    }
    catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException
      or JsonException or KeyNotFoundException or InvalidOperationException)
    {
      // Other failures retry quietly on a later tick.
      code = null; QrPayload = "";
      nextCodeAttempt = Now() + 10_000;
    }
    finally { network.Release(); }
  }

  /// <summary>
  /// Clears the pairing error, installs the code with the server's expiry, and schedules the first
  /// poll 3000 out.
  /// </summary>
  void SetCode(PairingCode next, long expiresAt)
  {
    PairError = "";
    code = next;
    codeExpiresAt = expiresAt;
    nextPoll = Now() + 3000;
    CodeExpired = false;
    Screen = Screen.Pair;
    QrPayload = next.QrPayload;
    Changed(nameof(ShortCode));
    Changed(nameof(QrCountdown));
    // Listeners get the seconds left, at least 1: an expiry 500 away gives 0.5, raised to 1.
    QrChanged?.Invoke(Math.Max(1, (expiresAt - Now()) / 1000.0));
  }

  async Task PollAsync()
  {
    // The code is captured before the await, so a reply for a rotated code can be recognised and
    // ignored.
    var current = code;
    if (current is null || state.Identity is null) return;
    // Polling is background work: it only runs while the network is free.
    if (!await network.WaitAsync(0)) return;
    try
    {
      var response = await api.SendAsync(state, "poll", new { secretHash = current.SecretHash }, stop.Token);
      if (!ReferenceEquals(current, code)) return; // a new code started meanwhile
      switch (response.GetProperty("status").GetString())
      {
        case "scanned":
          // A non-empty username shows as "@name". Otherwise "Your account" is shown and
          // AccountName becomes empty.
          ScannedBy = response.TryGetProperty("username", out var username) && (username.GetString() is { Length: > 0 } name)
                      ? "@" + name : "Your account";
          ScannedDevice = response.TryGetProperty("phone", out var ownerDevice) ? ownerDevice.GetString() ?? "" : "";
          state.AccountName = ScannedBy.StartsWith('@') ? ScannedBy[1..] : "";
          // The digits are derived from the code and this identity's public key.
          VerifyDigits = current.VerificationCode(state.Identity!.PublicKey);
          // A numeric expiresAt from the phone replaces the code's expiry, which extends the
          // verification window.
          if (response.TryGetProperty("expiresAt", out var mobileExpiry) && mobileExpiry.ValueKind == JsonValueKind.Number)
            codeExpiresAt = mobileExpiry.GetInt64();
          PairInfo = "";
          Screen = Screen.Verify;
          break;
        case "connected":
          // After the uid is stored, state is restored for that account and the ignored-identity
          // caches, failure count and code are reset before saving.
          state.Identity!.Uid = response.GetProperty("uid").GetString() ?? "";
          state.Restore(state.Identity.Uid);
          ignoredIdentityReads.Clear();
          ignoredIdentityRetryAt.Clear();
          ignoredPathIdentities.Clear();
          accountUnavailable = false;
          failures = 0;
          code = null;
          QrPayload = "";
          Save();
          RefreshLists();
          Changed(nameof(Connected));
          Changed(nameof(AccountName));
          Changed(nameof(AccountInitial));
          Changed(nameof(AccountAvatarUrl));
          Screen = Screen.Linked;
          // The network gate stays held through this delay, because Release runs in finally, so
          // other gated calls skip during the linked screen.
          await Task.Delay(2800, stop.Token);
          Screen = Screen.Home;
          // Show the account's synced state-of-play right away instead of
          // opening on whatever stale hero the pairing screen left behind.
          nextSync = Now() + 1000;
          UpdateHero();
          break;
      }
    }
    catch (ApiException error) when (error.Status == 404 || error.Reason == ApiFailure.Disconnected)
    {
      // Cancelled on the phone (or superseded): this code is dead. Mint a new
      // one right away rather than waiting out its expiry.
      if (!ReferenceEquals(current, code)) return;
      // Only the current code resets the screen. The message depends on whether the user was on
      // the verification step.
      var wasVerifying = Screen == Screen.Verify;
      code = null;
      QrPayload = "";
      Screen = Screen.Pair;
      nextCodeAttempt = 0;
      PairInfo = wasVerifying ? "The connection was cancelled on the phone. Here's a fresh code." : "";
    }
    catch (ApiException error) { PairError = error.Message; }
    catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException) { }
    finally { network.Release(); }
  }

  /// <summary>
  /// The local code and screen are cleared before the request, so the UI resets even if the cancel
  /// call fails. This call does not take the network gate.
  /// </summary>
  async Task CancelVerifyAsync()
  {
    // Refusing the pairing deletes the pending code outright, so the phone
    // learns immediately.
    var abandoned = code;
    code = null;
    QrPayload = "";
    Screen = Screen.Pair;
    PairInfo = "Cancelled. Nothing was connected.";
    nextCodeAttempt = Now() + 1500;
    if (abandoned is null || preview) return;
    try
    {
      await api.SendAsync(state, "cancel", new { secretHash = abandoned.SecretHash }, stop.Token);
    }
    catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException) { }
  }

  // --- observation and detection -----------------------------------------

  void RememberApp(WindowObservation? observed)
  {
    // Only foreground windows are remembered. Ignored rules, and ignored paths without a rule, are
    // skipped.
    if (observed is null || !observed.Foreground) return;
    var rule = RuleFor(observed.Path);
    if (IsIgnoredRule(rule) || rule is null && IsKnownIgnoredPath(observed.Path)) return;
    // Moves the path to the front of the in-memory list, trimmed to MaxProposals entries.
    recentApps.RemoveAll(a => a.Path.Equals(observed.Path, StringComparison.OrdinalIgnoreCase));
    recentApps.Insert(0, observed);
    if (recentApps.Count > MaxProposals) recentApps.RemoveAt(recentApps.Count - 1);
    // The same memory, kept across restarts.
    if (state.RecentPrograms.Count == 0 || !SamePath(state.RecentPrograms[0], observed.Path))
    {
      state.RecentPrograms.RemoveAll(path => SamePath(path, observed.Path));
      state.RecentPrograms.Insert(0, observed.Path);
      if (state.RecentPrograms.Count > 24)
        state.RecentPrograms.RemoveAt(24);
    }
  }

  /// <summary>
  /// Accumulates focus time per path and starts resolution once the signals' required seconds are
  /// reached. Paths already resolving, ruled or ignored, or beyond three concurrent resolutions,
  /// are left out.
  /// </summary>
  void Detect(WindowObservation observed, CandidateSignals signals, double elapsed)
  {
    var path = observed.Path;
    if (resolving.Count >= 3 || resolving.Contains(path) || RuleFor(path) is not null || IsKnownIgnoredPath(path)) return;
    // The signals decide how long the window must hold focus; a negative
    // answer rules it out.
    var required = DetectionPolicy.RequiredFocusSeconds(signals);
    if (required is < 0) return;
    var process = ProcessRun.Of(observed);
    // Time carries over only for the same process run, so a restarted program starts from zero.
    // With 3.0 stored, 1.0 elapsed and a requirement of 4, it resolves.
    var seconds = (focus.TryGetValue(path, out var entry) && entry.Run == process ? entry.Seconds : 0) + elapsed;
    // The path is the key; a full table sheds one entry first.
    if (focus.Count >= 128 && !focus.ContainsKey(path)) focus.Remove(focus.Keys.First());
    focus[path] = (process, seconds);
    if (seconds >= required) ResolveAsync(observed, seconds);
  }
}
