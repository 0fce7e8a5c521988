namespace DRALATO.BlobDrive.Sync;

/// <summary>What a drive shows in the tray. Status text — "Up to date",
/// "Syncing…", "N waiting to upload": never a bare spinner.</summary>
public sealed record DriveStatus(
    string Name, string Root, long CachedBytes, long LimitBytes, int Files,
    int PendingUploads, DateTime? LastSync, string? LastError = null,
    bool SignInNeeded = false, bool Busy = false, bool Paused = false, bool Dirty = false)
{
    /// <summary>
    /// Precedence runs from sign-in, to error, to paused, to busy, to pending. "Starting…" lasts
    /// until a pass succeeds and sets LastSync.
    /// </summary>
    public string Summary =>
        SignInNeeded ? "Sign-in needed" :
        LastError is not null ? "Problem syncing" :
        Paused ? "Paused" :
        Busy ? "Syncing…" :
        PendingUploads > 0 ? $"{PendingUploads} waiting to upload" :
        LastSync is not null ? "Up to date" : "Starting…";
}
