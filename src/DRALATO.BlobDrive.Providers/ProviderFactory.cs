using DRALATO.BlobDrive.Core;

namespace DRALATO.BlobDrive.Providers;

public static class ProviderFactory
{
    /// <summary>Secret name for the Azure SAS URL.</summary>
    public const string SasSecret = "sas";

    /// <summary>Secret name for S3 / R2 credentials.</summary>
    public const string S3Secret = "s3secret";

    /// <param name="drive">Drive configuration.</param>
    /// <param name="getSecret">Returns the stored secret for a drive + name pair, or null.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="signInWindow">Window handle for interactive sign-in, or null for silent sign-in.</param>
    public static async Task<IStorageProvider> CreateAsync(
        DriveConfig drive,
        Func<string, string, string?> getSecret,
        CancellationToken ct,
        IntPtr? signInWindow = null)
    {
        // The provider name is trimmed and lowercased, so " AzureBlob" and "S3" both match.
        return drive.Provider.Trim().ToLowerInvariant() switch
        {
            "azureblob" or "azure" => drive.Azure is null
                ? throw new InvalidOperationException(
                    $"Drive '{drive.Name}' needs an 'azure' section.")
                : await AzureBlobProvider.CreateAsync(
                    drive.Azure, getSecret(drive.Name, SasSecret), AppPaths.StateDir(drive.Name), signInWindow, ct),
            "s3" or "r2" => drive.S3 is null
                ? throw new InvalidOperationException(
                    $"Drive '{drive.Name}' needs an 's3' section.")
                : new S3Provider(drive.S3, getSecret(drive.Name, S3Secret) ?? ""),
            _ => throw new InvalidOperationException(
                $"Drive '{drive.Name}': unknown provider '{drive.Provider}'. Use AzureBlob or S3.")
        };
    }
}
