/*
 * Runs the tray application that starts the sync drives and keeps the tray icon and the main
 * window in step with them. OnStartup sets the shared window style and installs error handlers. It
 * then shows a splash and hands off to StartAsync, which runs the first-run and add-drive dialogs
 * when there are no drives, starts the DriveHost off the UI thread, subscribes to each engine's
 * status and creates the tray. Engine events, the second-copy signal and timers are all moved onto
 * the UI thread. Later changes arrive through ApplyAsync, and Quit tears everything down before
 * calling Shutdown.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Helpers;
using DRALATO.BlobDrive.Services;
using DRALATO.BlobDrive.Sync;
using DRALATO.BlobDrive.Views;
using SplashScreen = DRALATO.BlobDrive.Views.SplashScreen;

namespace DRALATO.BlobDrive;

/// <summary>
/// The application. Starts the drives, owns the tray icon and the window, and applies changes.
/// </summary>
internal partial class App : Application, IAppHost
{
    /// <summary>
    /// Replaced whole by the welcome window, the add-drive window and ApplyAsync; everything else
    /// reads the current one through Config.
    /// </summary>
    private AppConfig _config;
    private readonly SecretStore _secrets;
    /// <summary>
    /// When true, no splash or main window is shown at start and the no-drives first-run flow is
    /// skipped.
    /// </summary>
    private readonly bool _background;
    /// <summary>
    /// When set, OnStartup only draws this surface and exits; nothing else starts.
    /// </summary>
    private readonly (string Name, string Path)? _render;

    /// <summary>
    /// Null until StartAsync gets past the dialogs, so Engines and Problems fall back to empty
    /// arrays until then.
    /// </summary>
    private DriveHost? _host;
    private TrayIcon? _tray;
    private MainWindow? _main;
    private SplashScreen? _splash;
    /// <summary>
    /// A named auto-reset event that another copy of the program signals; the registered wait turns
    /// each signal into ShowMainWindow.
    /// </summary>
    private System.Threading.EventWaitHandle? _showEvent;
    private System.Threading.RegisteredWaitHandle? _showWait;
    private DispatcherTimer? _resumeTimer;
    private readonly UpdateService _updates = new();
    private DispatcherTimer? _updateTimer;
    /// <summary>
    /// Newest known update; only a manual check that finds nothing newer clears it.
    /// </summary>
    private UpdateManifest? _available;
    /// <summary>
    /// True while an update is being offered or downloaded; it blocks background checks and a
    /// second offer.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Set once by Quit; it stops the window reopening and lets its Closing go through.
    /// </summary>
    private bool _quitting;

    public App(AppConfig config, SecretStore secrets, bool background, (string Name, string Path)? render = null)
    {
        _config = config ?? new AppConfig();
        _secrets = secrets;
        _background = background;
        _render = render;
        // Closing the window or the last dialog must not end the app; only Quit does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    /// <summary>Something about the drives changed (including icon state).</summary>
    public event Action? StatusChanged;

    public AppConfig Config => _config;
    public SecretStore Secrets => _secrets;
    public IReadOnlyList<SyncEngine> Engines => _host?.Engines ?? Array.Empty<SyncEngine>();
    public IReadOnlyList<string> Problems => _host?.Problems ?? Array.Empty<string>();

    protected override void OnStartup(StartupEventArgs e)
    {
        // The style override comes before the splash or any dialog is created, so every one of
        // them picks it up.
        base.OnStartup(e);

        // Every window uses the shared style by default.
        FrameworkElement.StyleProperty.OverrideMetadata(
            typeof(Window), new FrameworkPropertyMetadata(FindResource("DralatoWindow")));

        // Shutdown takes the exit code, so Render's result becomes the process exit code.
        if (_render is (var name, var path))
        {
            // Diagnostic: draw a surface to an image and stop, for checking layout without a display.
            Shutdown(Renders.Render(name, path));
            return;
        }

        // This handler only logs; an exception off the UI thread still ends the process.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex) Log.Error("Unhandled", ex);
        };
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error("Unhandled on the UI thread", args.Exception);
            MessageBox.Show("Something went wrong:\n\n" + args.Exception.Message + "\n\nThe details are in the log (Tools, Open the logs folder).",
                Links.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the app running after a UI-thread exception has been shown.
            args.Handled = true;
        };

        if (!_background)
        {
            _splash = new SplashScreen();
            _splash.Show();
        }
        // Not awaited; StartAsync catches its own failures and ends the app with exit code 1.
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            Log.Info($"=== {Links.ProductName} {Links.VersionText} started{(_background ? " (background)" : "")} ===");

            _splash?.UpdateStatus("Loading settings…");
            // The 700 ms wait happens only when a splash is on screen, so background starts don't
            // pay it.
            if (_splash is not null) await Task.Delay(700);   // let the splash be seen

            bool justAdded = false;
            // Only an interactive start with no drives configured gets dialogs before the tray.
            if (!_background && _config.Drives.Count == 0)
            {
                // First run, or everything has been removed: get a drive before going to the tray.
                _splash?.Close();
                _splash = null;
                // The welcome window appears only until FirstRunComplete is set; closing it
                // without accepting ends the app before any drive starts.
                if (!_config.FirstRunComplete)
                {
                    var welcome = new FirstRunWindow(_config);
                    welcome.ShowDialog();
                    if (!welcome.UserAccepted)
                    {
                        Log.Info("Closed at the welcome window");
                        Shutdown();
                        return;
                    }
                    _config = welcome.Result;
                    // The accepted result is saved before the add-drive window, so it is kept even
                    // if adding is cancelled.
                    ConfigStore.Save(AppPaths.ConfigFile, _config);
                }

                var add = new AddDriveWindow(_config, _secrets);
                // A cancelled add leaves justAdded false, and the app carries on with no drives
                // and shows the main window.
                if (add.ShowDialog() == true)
                {
                    _config = add.Result;
                    justAdded = true;
                }
            }

            _splash?.UpdateStatus("Connecting your drives…");
            StartupManager.Apply(_config.StartWithWindows);

            _host = new DriveHost(_config, _secrets);
            // Task.Run keeps the UI responsive; after the await, execution is back on the UI
            // thread, where AttachEngines and the tray are created.
            await Task.Run(_host.StartAsync);   // opening several drives can take a moment
            AttachEngines();
            _tray = new TrayIcon(this);

            // A second copy starts another process, so listen for it and show this window instead.
            _showEvent = new System.Threading.EventWaitHandle(false,
                System.Threading.EventResetMode.AutoReset, Program.ShowWindowEvent);
            // A timeout of -1 waits forever, and false repeats the wait, so every signal is
            // handled; the callback runs on a pool thread, hence the BeginInvoke.
            _showWait = System.Threading.ThreadPool.RegisterWaitForSingleObject(_showEvent,
                (_, _) => Dispatcher.BeginInvoke(ShowMainWindow), null, -1, false);

            _splash?.Close();
            _splash = null;

            // After a fresh add, the user gets a notification and the new drive's folder instead
            // of the main window.
            if (justAdded && _host.Engines.Count > 0)
            {
                _tray.Notify($"{Links.ProductName} is ready",
                    $"{_host.Engines[0].Name} is in File Explorer. Files download when you open them.");
                Links.OpenFolder(_host.Engines[0].Root);
            }
            else if (!_background)
            {
                ShowMainWindow();
            }

            _tray.ReportProblems(startup: true);
            // The --updated argument only triggers the notice; nothing else reads it here.
            if (Environment.GetCommandLineArgs().Contains("--updated", StringComparer.OrdinalIgnoreCase))
                _tray.Notify($"{Links.ProductName} updated", $"You now have version {Links.VersionText}. Your drives carried on as before.");
            StartUpdateChecks();
        }
        catch (Exception ex)
        {
            Log.Error("Start-up failed", ex);
            _splash?.Close();
            _splash = null;
            MessageBox.Show($"{Links.ProductName} couldn't start:\n\n" + ex.Message, Links.ProductName,
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>Closes the splash; safe to call more than once.</summary>
    private void CloseSplash()
    {
        _splash?.Close();
        _splash = null;
    }

    /// <summary>Opens the main window, or brings it to the front if it's already open.</summary>
    public void ShowMainWindow()
    {
        // Once quitting has begun, no new window is created or shown.
        if (_quitting) return;

        if (_main is null)
        {
            _main = new MainWindow(this);
            // X hides to the tray rather than quitting; only Quit exits.
            _main.Closing += (_, e) =>
            {
                if (_quitting) return;
                e.Cancel = true;
                _main.Hide();
            };
        }
        _main.Show();
        // Show alone doesn't restore a minimised window, so the state is reset before Activate.
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    /// <summary>
    /// Removing the handler before adding it means repeated calls after each reload never subscribe
    /// an engine twice.
    /// </summary>
    private void AttachEngines()
    {
        foreach (var engine in Engines)
        {
            engine.StatusChanged -= OnEngineStatus;
            engine.StatusChanged += OnEngineStatus;
        }
        RaiseStatus();
    }

    /// <summary>
    /// Engines may raise status on any thread; BeginInvoke moves the update onto the UI thread for
    /// listeners and the tray.
    /// </summary>
    private void OnEngineStatus(SyncEngine _) => Dispatcher.BeginInvoke(RaiseStatus);

    private void RaiseStatus()
    {
        StatusChanged?.Invoke();
        _tray?.Refresh();
    }

    /// <summary>Status of a drive by name, or null when it isn't running here.</summary>
    public DriveStatus? StatusOf(string driveName)
        => Engines.FirstOrDefault(e => e.Name.Equals(driveName, StringComparison.OrdinalIgnoreCase))?.Status;

    /// <summary>
    /// This is true if there are start-up problems, or if any single drive needs sign-in or has a
    /// last error.
    /// </summary>
    public bool NeedsAttention => Problems.Count > 0 || Engines.Any(e => e.Status.SignInNeeded || e.Status.LastError is not null);

    public string OverallStatus
    {
        get
        {
            // The checks run in priority order: with one drive needing sign-in and another busy,
            // the result is "Sign-in needed", not "Syncing…".
            if (Engines.Count == 0) return Problems.Count > 0 ? "Needs attention" : _config.Drives.Count == 0 ? "No drives yet" : "Not running";
            if (Engines.Any(e => e.Status.SignInNeeded)) return "Sign-in needed";
            if (NeedsAttention) return "Problem syncing";
            // Paused is reported only when all engines are paused; one paused drive of two falls
            // through to the busy and up-to-date checks.
            if (Paused) return "Paused";
            if (Engines.Any(e => e.Status.Busy)) return "Syncing…";
            return "Up to date";
        }
    }

    /// <summary>Applies changed settings: restarts the drives and points Explorer at the new shape.</summary>
    public async Task ApplyAsync(AppConfig config, IReadOnlyList<DriveConfig> removed, bool justAdded)
    {
        // The new settings are kept even if reloading the drives then fails.
        _config = config;
        if (_host is not null)
        {
            // The reload runs off the UI thread; a failure is logged and shown as a tray error,
            // and the rest of the method still runs.
            try { await Task.Run(() => _host.ReloadAsync(config, removed)); }
            catch (Exception ex)
            {
                Log.Error("Applying settings failed", ex);
                _tray?.Notify(Links.ProductName, $"Couldn't apply the changes: {ex.Message}", error: true);
            }
        }
        // The settings closed on this tray; clearing the notify-once set lets its next problem —
        // including an error on a drive we've just reloaded — show again.
        _tray?.ResetNotified();
        AttachEngines();
        // The last engine is taken to be the newly added drive.
        if (justAdded && _host?.Engines.Count > 0)
        {
            var added = _host.Engines[^1];
            _tray?.Notify("Drive added", $"{added.Name} is in File Explorer.");
        }
        _tray?.ReportProblems(startup: true);
    }

    /// <summary>Opens a drive's folder, falling back to where it would be.</summary>
    public void OpenDriveFolder(string driveName)
    {
        var engine = Engines.FirstOrDefault(e => e.Name.Equals(driveName, StringComparison.OrdinalIgnoreCase));
        // The fallback order is the running drive's root, then the configured drive's resolved
        // path, then the app's base folder.
        var folder = engine?.Root ?? _config.Drives.FirstOrDefault(d => d.Name.Equals(driveName, StringComparison.OrdinalIgnoreCase))?.ResolveLocalPath();
        Links.OpenFolder(folder ?? AppPaths.Base);
    }

    public void SyncNow(string? driveName)
    {
        // A null name syncs every drive; an unknown name syncs none.
        foreach (var engine in Engines.Where(e => driveName is null || e.Name.Equals(driveName, StringComparison.OrdinalIgnoreCase)))
            engine.RequestSync();
    }

    public async Task FreeUpAsync(string driveName)
    {
        var engine = Engines.FirstOrDefault(e => e.Name.Equals(driveName, StringComparison.OrdinalIgnoreCase));
        // An unknown drive name does nothing.
        if (engine is not null) await engine.FreeUpAllAsync();
    }

    /// <summary>True when every drive is paused.</summary>
    public bool Paused => Engines.Count > 0 && Engines.All(e => e.Paused);

    /// <summary>Pauses (or resumes) syncing on every drive, queueing changes rather than dropping them.</summary>
    public void SetPaused(bool paused, TimeSpan? duration = null)
    {
        foreach (var engine in Engines) engine.Paused = paused;

        // Any earlier timer is dropped, so a new call replaces the earlier duration, and resuming
        // by hand cancels a pending auto-resume.
        _resumeTimer?.Stop();
        _resumeTimer = null;
        if (paused && duration is { } d)
        {
            _resumeTimer = new DispatcherTimer { Interval = d };
            // The tick calls SetPaused(false), which stops and clears this timer, so it fires only
            // once.
            _resumeTimer.Tick += (_, _) => SetPaused(false, null);
            _resumeTimer.Start();
        }

        RaiseStatus();
    }

    /// <summary>Version of a known update, or null.</summary>
    public string? AvailableUpdate => _available?.Version.ToString(3);

    private void StartUpdateChecks()
    {
        if (UpdateService.UpdatesManagedByOrganisation)
        {
            Log.Info("Updates are managed by the organisation (ManagedUpdates policy); not checking");
            return;
        }

        // A little after start-up so the drives get going first, then once a day.
        var first = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // The first timer stops itself on its first tick, so it gives a single check 30 seconds
        // after start; the 24-hour timer covers the rest.
        first.Tick += (_, _) => { first.Stop(); CheckForUpdatesBackground(); };
        first.Start();

        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(24) };
        _updateTimer.Tick += (_, _) => CheckForUpdatesBackground();
        _updateTimer.Start();
    }

    /// <summary>The background check: quiet unless there's something to say.</summary>
    private async void CheckForUpdatesBackground()
    {
        // Turning off start-up checks also silences the daily check, and no check runs while an
        // update is in progress.
        if (!_config.CheckForUpdatesOnStartup || _updating) return;
        var latest = await _updates.GetLatestAsync();
        if (latest is null || !latest.IsNewerThan(UpdateService.CurrentVersion)) return;

        // Comparing with the version already known means the daily check notifies once per new
        // version, not every day.
        bool wasUnknown = AvailableUpdate != latest.Version.ToString(3);
        _available = latest;
        RaiseStatus();

        // Don't nag again for the same version they've asked us to skip, but the Settings line
        // still offers it in case they change their mind.
        if (wasUnknown && _config.SkippedVersion != latest.Version.ToString(3))
            _tray?.Notify($"{Links.ProductName} {latest.Version.ToString(3)} is available",
                "Click here to see what's new and update.", onClick: () => OfferUpdateAsync(latest, automatic: true));
    }

    /// <summary>Checks now (always asks; it was asked for) and offers any update.</summary>
    public async Task CheckForUpdatesAsync()
    {
        // The organisation policy is reported rather than silently ignored, because the user asked
        // for this check.
        if (UpdateService.UpdatesManagedByOrganisation)
        {
            MessageBox.Show("Your organisation manages DRALATO BlobDrive updates, so it doesn't update itself.",
                "Check for updates", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var latest = await _updates.GetLatestAsync();
        // A null result is treated as the server being unreachable.
        if (latest is null)
        {
            MessageBox.Show("Couldn't reach downloads.blobdrive.example. Check your connection and try again.",
                "Check for updates", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!latest.IsNewerThan(UpdateService.CurrentVersion))
        {
            // Clearing the known update removes the Settings offer when nothing newer exists.
            _available = null;
            RaiseStatus();
            MessageBox.Show($"You have the latest version ({Links.VersionDisplay}).",
                "Check for updates", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _available = latest;
        RaiseStatus();
        await OfferUpdateAsync(latest, automatic: false);
    }

    private async Task OfferUpdateAsync(UpdateManifest latest, bool automatic)
    {
        // If an offer or download is already running, this call does nothing.
        if (_updating) return;

        string version = latest.Version.ToString(3);
        var dialog = new UpdatePromptDialog(Links.VersionText, version, latest.Notes, automatic);
        // The dialog is owned by the main window only when that window is visible; otherwise it is
        // centred on screen.
        if (_main is { IsVisible: true }) dialog.Owner = _main; else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();

        // Both choices are saved together; they can apply at once, for example skipping this
        // version and also stopping start-up checks.
        if (dialog.StopCheckingOnStartup || dialog.Choice == UpdateChoice.SkipVersion)
        {
            if (dialog.StopCheckingOnStartup) _config.CheckForUpdatesOnStartup = false;
            if (dialog.Choice == UpdateChoice.SkipVersion) _config.SkippedVersion = version;
            // A failed save is only logged; the choice still holds in memory for this session.
            try { ConfigStore.Save(AppPaths.ConfigFile, _config); }
            catch (Exception ex) { Log.Error("Saving the update choice", ex); }
        }
        if (dialog.Choice != UpdateChoice.UpdateNow) return;

        _updating = true;
        try
        {
            // The app quits only when the download reports it started; otherwise it keeps running,
            // and finally clears _updating so a later offer can go ahead.
            if (await _updates.DownloadAndStartAsync(latest))
            {
                Log.Info($"Closing for the update to {version}");
                // No confirmation here, since the user already chose Update now.
                Quit(confirm: false);
            }
        }
        finally { _updating = false; }
    }

    public void Quit(bool confirm)
    {
        // Any answer except OK leaves the app running with nothing torn down.
        if (confirm && MessageBox.Show(
                "Quit DRALATO BlobDrive?\n\nWhile it's not running, files that aren't on this PC can't be opened and changes won't upload.",
                Links.ProductName, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        // _quitting is set first, so the main window's Closing handler lets it close and the
        // second-copy signal can't reopen it.
        _quitting = true;
        // The wait is unregistered before the event it watches is disposed.
        _showWait?.Unregister(null);
        _showEvent?.Dispose();
        _resumeTimer?.Stop();
        _updateTimer?.Stop();
        _tray?.Dispose();
        _main?.Close();
        // Stopping the drives comes last; a failure is only logged, so Shutdown still happens.
        try { _host?.Dispose(); }
        catch (Exception ex) { Log.Error("Stopping drives", ex); }
        Log.Info("=== Exiting ===");
        Shutdown();
    }
}
