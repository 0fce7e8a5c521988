namespace DRALATO.BlobDrive.Core;

/// <summary>Everything in config.json. A new one is what a new user starts with.</summary>
public sealed class AppConfig
{
    /// <summary>
    /// Empty for a new user; a foreground start with no drives then asks for one before going to
    /// the tray.
    /// </summary>
    public List<DriveConfig> Drives { get; set; } = [];
    public bool StartWithWindows { get; set; } = true;
    public bool CheckForUpdatesOnStartup { get; set; } = true;
    /// <summary>
    /// False by default, so a new config shows the welcome window once.
    /// </summary>
    public bool FirstRunComplete { get; set; }
    public int SyncIntervalMinutes { get; set; } = 5;
    /// <summary>The update the user asked not to be reminded of, as "1.2.3".</summary>
    public string? SkippedVersion { get; set; }
}

/// <summary>
/// One drive. Validate requires its name to be non-empty and unique ignoring case, because secrets
/// and folders are keyed by it.
/// </summary>
public sealed class DriveConfig
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>"AzureBlob" or "S3".</summary>
    public string Provider { get; set; } = "AzureBlob";
    /// <summary>
    /// Validate requires only the section that matches Provider; the other may stay null.
    /// </summary>
    public AzureConfig? Azure { get; set; }
    public S3Config? S3 { get; set; }
    /// <summary>How much file content may stay on this PC, in binary gigabytes.</summary>
    public double CacheLimitGB { get; set; } = 50;
    /// <summary>The folder in storage the drive shows: "" for all of it, else a folder ending in "/".</summary>
    public string Prefix { get; set; } = "";
    public bool UploadLocalChanges { get; set; } = true;
    /// <summary>Where the drive is on this PC; null for the usual place.</summary>
    public string? LocalPath { get; set; }

    /// <summary>
    /// Without LocalPath the folder is named after the drive, e.g. "Photos" resolves to the
    /// profile's "DRALATO BlobDrive\Photos", so a rename changes where the drive is expected.
    /// </summary>
    public string ResolveLocalPath() => LocalPath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DRALATO BlobDrive", Name);
}

public sealed class AzureConfig
{
    /// <summary>"Entra" (Microsoft sign-in) or "Sas".</summary>
    public string Auth { get; set; } = "Entra";
    public string AccountUrl { get; set; } = "";
    public string Container { get; set; } = "";
    public string? TenantId { get; set; }
    public string? ClientId { get; set; }
    /// <summary>A plaintext SAS URL, only until SecretStore.CaptureFromConfig moves it out.</summary>
    public string? SasUrl { get; set; }
}

public sealed class S3Config
{
    /// <summary>Null for AWS itself; the endpoint of R2 or any other S3-compatible store.</summary>
    public string? ServiceUrl { get; set; }
    public string Region { get; set; } = "us-east-1";
    public string Bucket { get; set; } = "";
    public string AccessKeyId { get; set; } = "";
    public bool ForcePathStyle { get; set; }
    /// <summary>Plaintext only until SecretStore.CaptureFromConfig moves it out.</summary>
    public string? SecretAccessKey { get; set; }
}
