/*
 * Registers a drive's local folder with Windows as a cloud files sync root, and unregisters it
 * again. RegisterAsync first tries the WinRT StorageProviderSyncRootManager. If anything there
 * throws, it falls back to CfRegisterSyncRoot with matching policies: full hydration and
 * always-full population. Unregister follows the same order, using the id from SyncRootId. That id
 * joins a fixed provider id, the current user's SID and the drive name reduced to letters and
 * digits, so the same drive name under different accounts gives different ids.
 */
using System.Runtime.InteropServices;
using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Interop;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Provider;
using static DRALATO.BlobDrive.Interop.CldApi;

namespace DRALATO.BlobDrive.Sync;

/// <summary>
/// Tells Windows about a sync root. Per drive; per account (the SID in the id keeps accounts apart).
/// Usually through the WinRT Storage Provider API. If that fails, fall back to raw CfRegisterSyncRoot.
/// </summary>
internal static class SyncRootRegistrar
{
    private const string ProviderId = "DRALATO.BlobDrive";
    private static readonly Guid ProviderGuid = new("6b0e2f7c-3d1a-4c8e-9f55-a1c0b10bd71e");

    public static string SyncRootId(string driveName)
    {
        // When no user SID is available, the literal "user" takes its place.
        var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "user";
        // Only letters and digits survive, so "My Drive #2" becomes "MyDrive2". Two drive names
        // that differ only in spaces or punctuation therefore share one id.
        var name = new string(driveName.Where(char.IsLetterOrDigit).ToArray());
        return $"{ProviderId}!{sid}!{name}";
    }

    public static async Task RegisterAsync(DriveConfig drive, string root)
    {
        // The folder is created first because GetFolderFromPathAsync needs an existing path.
        Directory.CreateDirectory(root);
        var id = SyncRootId(drive.Name);

        try
        {
            var folder = await StorageFolder.GetFolderFromPathAsync(root);
            StorageProviderSyncRootManager.Register(new StorageProviderSyncRootInfo
            {
                Id = id,
                Path = folder,
                DisplayNameResource = $"DRALATO BlobDrive - {drive.Name}",
                // The process icon stands in as the provider's icon.
                IconResource = $"{Environment.ProcessPath},0",

                HydrationPolicy = StorageProviderHydrationPolicy.Full,
                HydrationPolicyModifier = StorageProviderHydrationPolicyModifier.None,
                PopulationPolicy = StorageProviderPopulationPolicy.AlwaysFull,
                InSyncPolicy = StorageProviderInSyncPolicy.Default,
                HardlinkPolicy = StorageProviderHardlinkPolicy.None,
                ShowSiblingsAsGroup = false,
                Version = typeof(SyncRootRegistrar).Assembly.GetName().Version?.ToString() ?? "0.1",
                AllowPinning = true,

                // The sync root id travels with the registration as its context.
                Context = CryptographicBuffer.ConvertStringToBinary(id, BinaryStringEncoding.Utf8),
            });

            Log.Info($"Registered sync root {id} at {root}");
        }
        catch (Exception ex) // fall back to the plain callback API
        {
            Log.Warn($"Shell sync root registration failed ({ex.Message}); using CfRegisterSyncRoot");
            RegisterRaw(drive, root);
        }
    }

    /// <summary>
    /// The fixed statements pin both strings so their pointers stay valid for the whole native
    /// call. The raw registration passes no identity blobs and reports version "0.1".
    /// </summary>
    private static unsafe void RegisterRaw(DriveConfig drive, string root)
    {
        fixed (char* name = "DRALATO BlobDrive - " + drive.Name)
        fixed (char* version = "0.1")
        {
            var registration = new CF_SYNC_REGISTRATION
            {
                StructSize = (uint)sizeof(CF_SYNC_REGISTRATION),
                ProviderName = (nint)name,
                ProviderVersion = (nint)version,
                ProviderId = ProviderGuid,
            };
            var policies = new CF_SYNC_POLICIES
            {
                StructSize = (uint)sizeof(CF_SYNC_POLICIES),
                HydrationPrimary = CF_HYDRATION_POLICY_FULL,
                PopulationPrimary = CF_POPULATION_POLICY_ALWAYS_FULL,
                InSync = CF_INSYNC_POLICY_TRACK_ALL,
            };

            // The UPDATE flag lets an already registered root be registered again. The other two
            // flags mark the root itself in sync and turn off on-demand population at the root.
            var hr = CfRegisterSyncRoot(root, in registration, in policies,
                CF_REGISTER_FLAG_UPDATE | CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT | CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT);
            // Only negative HRESULTs are failures and get thrown; zero and other success codes
            // pass.
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        }
    }

    public static void Unregister(DriveConfig drive)
    {
        // The id is rebuilt from the current name and account, so it matches the registration only
        // if both are unchanged. The fallback unregisters by the drive's resolved local path.
        var id = SyncRootId(drive.Name);
        try
        {
            StorageProviderSyncRootManager.Unregister(id);
            Log.Info($"Unregistered sync root {id}");
        }
        catch (Exception ex)
        {
            Log.Warn($"Shell unregister failed ({ex.Message}); trying CfUnregisterSyncRoot");
            CfUnregisterSyncRoot(drive.ResolveLocalPath());
        }
    }
}
