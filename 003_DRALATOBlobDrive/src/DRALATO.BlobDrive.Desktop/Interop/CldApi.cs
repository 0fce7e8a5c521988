using System.Runtime.InteropServices;

namespace DRALATO.BlobDrive.Interop;

/// <summary>P/Invoke for cldapi.dll (Cloud Files API).</summary>
internal static class CldApi
{
    private const string Lib = "cldapi.dll";

    // Sync root registration
    public const uint CF_REGISTER_FLAG_NONE = 0x0;
    public const uint CF_REGISTER_FLAG_UPDATE = 0x1;
    public const uint CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT = 0x2;
    public const uint CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT = 0x4;

    public const ushort CF_HYDRATION_POLICY_FULL = 0x02;
    public const ushort CF_POPULATION_POLICY_ALWAYS_FULL = 0x03;

    [DllImport(Lib, CharSet = CharSet.Unicode)]
    public static extern int CfRegisterSyncRoot(string syncRootPath, in CF_SYNC_REGISTRATION registration, in CF_SYNC_POLICIES policies, uint flags);

    [DllImport(Lib, CharSet = CharSet.Unicode)]
    public static extern int CfUnregisterSyncRoot(string syncRootPath);
}
