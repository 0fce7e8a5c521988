/*
 * Renders one named app window into a PNG file offscreen. Render points AppPaths.Base at a
 * temporary folder before building anything, maps the name to a window built from an empty or
 * sample configuration and a do-nothing host, and then RenderToPng lifts the window's content out,
 * lays it out at the window's size and captures it at twice the normal DPI. Any failure becomes
 * exit code 1, with the exception text written beside the target file.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Sync;
using DRALATO.BlobDrive.Views;

namespace DRALATO.BlobDrive;

/// <summary>
/// Writes one of our own windows to a PNG, offscreen. Backs the `--render`
/// command-line flag used for visual review. Safe to run while the installed
/// app is active: it works in its own temporary folder.
/// </summary>
static class Renders
{
    /// <summary>
    /// These are the accepted names, quoted in the error for an unknown name; keep them in step
    /// with the cases of the switch in Render.
    /// </summary>
    public static readonly string[] Names =
        ["splash", "welcome", "adddrive-1", "adddrive-2", "adddrive-3",
         "main", "main-empty", "settings", "about"];

    public static int Render(string name, string file)
    {
        try
        {
            // This has to run before anything below is created, so files made here, such as the
            // secrets file, go to the temporary folder and not to the live app's folder.
            AppPaths.Base = Path.Combine(Path.GetTempPath(), "DRALATO-BlobDrive-render");
            Directory.CreateDirectory(AppPaths.Base);
            var secrets = new SecretStore(Path.Combine(AppPaths.Base, "secrets.json"));

            // The add-drive page index comes from the name's last character: "adddrive-3" gives
            // '3' - '1' = 2, so pages are counted from zero. An unknown name throws, and the catch
            // turns that into exit code 1.
            System.Windows.Window window = name switch
            {
                "splash"       => new SplashScreen(),
                "welcome"      => new FirstRunWindow(new AppConfig()),
                "adddrive-1" or "adddrive-2" or "adddrive-3" => AddDrive(secrets, name[^1] - '1'),
                "main"         => new MainWindow(new SampleHost(SampleConfig(), secrets)),
                "main-empty"   => new MainWindow(new SampleHost(new AppConfig(), secrets)),
                "settings"     => new SettingsWindow(SampleConfig()),
                "about"        => new AboutDialog(),
                _              => throw new ArgumentException($"Unknown window '{name}'. Use one of: {string.Join(", ", Names)}"),
            };

            RenderToPng(window, file);
            return 0;
        }
        catch (Exception ex)
        {
            // The exception text goes beside the requested output, e.g. shot.png.error.txt. A
            // failure to write it is swallowed, so the console output and exit code 1 still
            // follow.
            try { File.WriteAllText(file + ".error.txt", ex.ToString()); } catch { }
            Console.Error.WriteLine(ex);
            return 1;
        }
    }

    private static AddDriveWindow AddDrive(SecretStore secrets, int page)
    {
        var window = new AddDriveWindow(new AppConfig(), secrets);
        window.GoTo(page);
        return window;
    }

    /// <summary>A plausible, populated configuration — what the screenshot is for.</summary>
    private static AppConfig SampleConfig() => new()
    {
        FirstRunComplete = true,
        Drives =
        {
            new DriveConfig
            {
                Name = "RAW Photos", Provider = "AzureBlob",
                CacheLimitGB = 100, Prefix = "",
                LocalPath = @"C:\Users\sample\DRALATO BlobDrive\RAW Photos",
                Azure = new AzureConfig { AccountUrl = "https://photostore.blob.example",
                                          Container = "raw-photos", Auth = "Entra" },
            },
            new DriveConfig
            {
                Name = "JPG Photos", Provider = "AzureBlob",
                CacheLimitGB = 20, LocalPath = @"C:\Users\sample\DRALATO BlobDrive\JPG Photos",
                Azure = new AzureConfig { AccountUrl = "https://photostore.blob.example",
                                          Container = "jpg-photos", Auth = "Entra" },
            },
            new DriveConfig
            {
                Name = "Archive", Provider = "S3",
                CacheLimitGB = 10, LocalPath = @"C:\Users\sample\DRALATO BlobDrive\Archive",
                S3 = new S3Config { ServiceUrl = "https://0123456789abcdef.r2.cloudflarestorage.com",
                                    Region = "auto", Bucket = "archive", AccessKeyId = "a1b2c3d4e5" },
            },
        },
    };

    /// <summary>
    /// Gives fixed statuses for the three sample drive names and null for any other name. Every
    /// action is a no-op and StatusChanged discards its handlers, so the window shows one still
    /// state.
    /// </summary>
    private sealed class SampleHost : IAppHost
    {
        public SampleHost(AppConfig config, SecretStore secrets) { Config = config; Secrets = secrets; }

        public AppConfig Config { get; }
        public SecretStore Secrets { get; }

        public DriveStatus? StatusOf(string driveName) => driveName switch
        {
            "RAW Photos" => new(driveName, "", 40_802_189_312L, 107_374_182_400L, 12_408, 0,
                                DateTime.UtcNow.AddMinutes(-2)),
            "JPG Photos" => new(driveName, "", 6_442_450_944L, 21_474_836_480L, 9_120, 3,
                                DateTime.UtcNow.AddMinutes(-1), Dirty: true),
            "Archive"    => new(driveName, "", 0, 10_737_418_240L, 0, 0, null),
            _            => null,
        };

        public string OverallStatus => Config.Drives.Count == 0 ? "No drives yet" : "Syncing…";
        public bool NeedsAttention => false;
        public bool Paused => false;
        public event Action? StatusChanged { add { } remove { } }
        public Task ApplyAsync(AppConfig config, IReadOnlyList<DriveConfig> removed, bool justAdded) => Task.CompletedTask;
        public void OpenDriveFolder(string driveName) { }
        public void SyncNow(string driveName) { }
        public Task FreeUpAsync(string driveName) => Task.CompletedTask;
        public void SetPaused(bool paused, TimeSpan? duration) { }
        public void Quit(bool confirm) { }
        public string? AvailableUpdate => null;
        public Task CheckForUpdatesAsync() => Task.CompletedTask;
    }

    private static void RenderToPng(System.Windows.Window window, string path)
    {
        // detach the content from the window so we can host it anywhere
        var content = (System.Windows.FrameworkElement)window.Content;
        // Content is cleared first because a WPF element can have only one parent, and the content
        // is about to be placed under a new one.
        window.Content = null;

        // allow-transparency windows render with a transparent background; give
        // the PNG an opaque card instead so the shot is usable
        System.Windows.FrameworkElement host = window.AllowsTransparency
            ? new System.Windows.Controls.Border { Background = window.Background ?? System.Windows.Media.Brushes.White, Child = content }
            : content;

        // resources are looked up through the visual tree, which we're about to
        // discard — carry the window's resources over to the content explicitly
        foreach (var key in window.Resources.Keys)
            if (!content.Resources.Contains(key))
                content.Resources[key] = window.Resources[key];

        // Only a Panel gets the fallback background here; other content keeps whatever it already
        // has.
        if (host is System.Windows.Controls.Panel panel && panel.Background is null)
            panel.Background = window.Background ?? System.Windows.Media.Brushes.White;

        // windows sized to their content have no fixed height — measure it
        var height = window.Height;
        // NaN means no fixed height was set, so the content is measured at the window's width with
        // unlimited height and rounded up, e.g. 412.3 becomes 413.
        if (double.IsNaN(height))
        {
            host.Measure(new System.Windows.Size(window.Width, double.PositiveInfinity));
            height = Math.Ceiling(host.DesiredSize.Height);
        }

        var size = new System.Windows.Size(window.Width, height);
        host.Measure(size);
        host.Arrange(new System.Windows.Rect(size));
        host.UpdateLayout();

        // let dispatched layout/loaded passes settle before capturing
        host.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
        // Layout is run a second time because work done in that Loaded-priority dispatcher pass
        // can change the content's size.
        host.Measure(size);
        host.Arrange(new System.Windows.Rect(size));
        host.UpdateLayout();

        var dpi = 2.0;                                  // render at 2× for a crisp reference
        // At a factor of 2.0, a 480 by 320 window gives a 960 by 640 pixel bitmap tagged 192 DPI,
        // so the image keeps the window's layout size while doubling its detail.
        var bitmap = new RenderTargetBitmap((int)(size.Width * dpi), (int)(size.Height * dpi), 96 * dpi, 96 * dpi, PixelFormats.Pbgra32);
        bitmap.Render(host);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create replaces any file already at this path.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
