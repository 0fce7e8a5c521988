using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Providers;
using DRALATO.BlobDrive.Sync;
using DRALATO.BlobDrive.Views;

namespace DRALATO.BlobDrive;

/// <summary>What the settings pages can ask of the running app.</summary>
internal interface IAppHost
{
    AppConfig Config { get; }
    SecretStore Secrets { get; }

    DriveStatus? StatusOf(string driveName);
    string OverallStatus { get; }
    bool NeedsAttention { get; }
    /// <summary>True while sync is paused - by the tray menu or by a session lock.</summary>
    bool Paused { get; }

    /// <summary>
    /// removed lists drives no longer configured at all, and their sync roots are detached.
    /// </summary>
    Task ApplyAsync(AppConfig config, IReadOnlyList<DriveConfig> removed, bool justAdded);
    void OpenDriveFolder(string driveName);
    /// <summary>
    /// App's implementation also accepts null, which syncs every drive.
    /// </summary>
    void SyncNow(string driveName);
    Task FreeUpAsync(string driveName);
    /// <summary>
    /// A null duration pauses until resumed.
    /// </summary>
    void SetPaused(bool paused, TimeSpan? duration);
    void Quit(bool confirm);

    /// <summary>The version the update service has seen but not installed, or null.</summary>
    string? AvailableUpdate { get; }
    Task CheckForUpdatesAsync();

    event Action? StatusChanged;
}
