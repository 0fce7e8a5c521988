using System.Windows;

namespace DRALATO.BlobDrive.Views;

/// <summary>Startup splash with a status line and progress bar; also used while an update installs.</summary>
internal partial class SplashScreen : Window
{
    public SplashScreen()
    {
        InitializeComponent();
        txtVersion.Text = "Version " + Helpers.Links.VersionDisplay;
    }

    /// <summary>
    /// Callable from a background thread; blocks until the UI thread has applied the text.
    /// </summary>
    public void UpdateStatus(string status) => Dispatcher.Invoke(() => txtStatus.Text = status);

    /// <summary>Repurpose the loading card into the auto-update view: title, the version hop, tagline.</summary>
    public void ShowUpdate(string from, string to)
    {
        Title = "Updating DRALATO BlobDrive";
        txtUpdating.Visibility = Visibility.Visible;
        txtVersion.Text = $"Version {from} → {to}";
        txtTagline.Text = "The new version is checked against its published SHA-256 before it's installed. "
                          + "DRALATO BlobDrive starts again when it's done; your drives and settings are kept.";
        Topmost = true;
    }

    public void SetProgress(double? percent) => Dispatcher.Invoke(() =>
    {
        // Null switches to an indeterminate bar and keeps the last value.
        progressBar.IsIndeterminate = percent is null;
        // Out-of-range values are clamped, e.g. 120 shows a full bar.
        if (percent is { } p) progressBar.Value = Math.Clamp(p, 0, 100);
    });
}
