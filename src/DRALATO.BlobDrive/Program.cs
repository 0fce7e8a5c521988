using System;
using System.Linq;
using System.Threading;
using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Sync;

namespace DRALATO.BlobDrive;

/// <summary>
/// Entry point. Normally hands off to WPF (App.cs), but also gives the installer a
/// way to clean up without starting a second instance:
///
///   DRALATO.BlobDrive.exe --uninstall
///   DRALATO.BlobDrive.exe --unregister &lt;drive-name&gt;
/// </summary>
static class Program
{
    /// <summary>Named event a second launch sets to bring up the running instance's window.</summary>
    public const string ShowWindowEvent = @"Local\DRALATO.BlobDrive.ShowWindow";

    /// <summary>
    /// WPF needs the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // visual-review mode: render one of our own windows to a PNG and exit —
        // no single-instance lock, so it's safe while the real app is running.
        var renderAt = Array.FindIndex(args, a => a.Equals("--render", StringComparison.OrdinalIgnoreCase));
        // --render takes two values after it. With fewer, the launch falls through to a normal
        // start.
        if (renderAt >= 0 && renderAt + 2 < args.Length)
        {
            var renderer = new App(null, null, background: true, render: (args[renderAt + 1], args[renderAt + 2]));
            renderer.InitializeComponent();
            return renderer.Run();
        }

        bool background = args.Any(a => a.Equals("--background", StringComparison.OrdinalIgnoreCase));
        // Only the exact form "--unregister <name>" counts. Any other argument count starts the
        // app normally.
        bool unregister = args.Length == 2 && args[0].Equals("--unregister", StringComparison.OrdinalIgnoreCase);

        // Checked before the mutex, so an uninstall runs even while the tray app holds it.
        if (args.Length >= 1 && args[0].Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
            return Uninstall();

        // The mutex is held for the whole run by the using block. createdNew is false when another
        // instance in this session already owns it.
        using (var mutex = new Mutex(initiallyOwned: true,
                   name: @"Local\DRALATO.BlobDrive", out bool createdNew))
        {
            // the installer's unregister hook has to run even while the tray app is open
            if (!createdNew && !unregister)
            {
                // A second launch should just bring up the existing window.
                if (!background)
                {
                    // OpenExisting throws when the running instance hasn't created the event yet.
                    // That is swallowed so the second launch still exits quietly.
                    try { EventWaitHandle.OpenExisting(ShowWindowEvent).Set(); }
                    catch { }
                }
                return 0;
            }

            AppConfig config;
            try { config = ConfigStore.LoadOrCreate(AppPaths.ConfigFile, out _); }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"The settings file couldn't be read:\n{ex.Message}\n\n{AppPaths.ConfigFile}",
                    "DRALATO BlobDrive", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                // A nonzero exit tells the caller, the installer included, that nothing was done.
                return 1;
            }

            // installer hook: remove one drive and exit
            if (unregister)
            {
                // Names match case-insensitively, and the first match wins.
                var target = config.Drives.FirstOrDefault(d => d.Name.Equals(args[1], StringComparison.OrdinalIgnoreCase));
                if (target is null) { System.Windows.MessageBox.Show($"No drive called '{args[1]}'.", "DRALATO BlobDrive"); return 1; }
                DriveCleanup.Detach(target);
                System.Windows.MessageBox.Show($"'{target.Name}' removed from this PC.", "DRALATO BlobDrive");
                return 0;
            }

            // keep credentials out of the config file
            var secrets = new SecretStore(AppPaths.SecretsFile);
            // The config is rewritten only when something was actually moved out of it.
            if (secrets.CaptureFromConfig(config))
            {
                ConfigStore.Save(AppPaths.ConfigFile, config);
                Log.Info("Moved secrets from config.json into the encrypted store");
            }

            var app = new App(config, secrets, background);
            app.InitializeComponent();
            return app.Run();
        }
    }

    /// <summary>
    /// Runs without UI for the installer. The first drive whose detach throws stops the rest, and
    /// the method returns 1.
    /// </summary>
    private static int Uninstall()
    {
        try
        {
            var config = ConfigStore.LoadOrCreate(AppPaths.ConfigFile, out _);
            foreach (var d in config.Drives)
                DriveCleanup.Detach(d);

            // Reached only after every drive detached without throwing.
            StartupManager.Apply(false);
            Log.Info("Uninstall: all drives detached");
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("Uninstall cleanup failed", ex);
            return 1;
        }
    }
}
