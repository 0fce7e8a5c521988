/*
 * Declares the Cloud Files API constants and static P/Invoke bindings into cldapi.dll, with no
 * state of their own. The entry points follow the sync-root lifecycle: register a root, connect a
 * callback table and keep the returned connection key, do placeholder and transfer work, then
 * disconnect with that key and unregister. File-level calls take a Win32 handle, while
 * CfOpenFileWithOplock hands out a protected handle that is referenced, turned into a Win32 handle
 * and finally closed. Most bindings return an int status that callers check against the constants
 * here.
 */
using System;
using System.Runtime.InteropServices;

namespace DRALATO.BlobDrive.Interop;

/// <summary>
/// Raw P/Invoke surface for the Windows Cloud Files API (cldapi.dll).
/// </summary>
internal static class CldApi
{
    /// <summary>
    /// Every binding loads from this name, and ExactSpelling makes the runtime look up each export
    /// exactly as written, without adding an A or W suffix.
    /// </summary>
    private const string Dll = "cldapi.dll";

    /// <summary>
    /// CF_CALLBACK_TYPE_NONE has all bits set and marks the end of a callback table, so any table
    /// passed to CfConnectSyncRoot ends with an entry of that type.
    /// </summary>
    public const uint CF_CALLBACK_TYPE_FETCH_DATA = 0;
    public const uint CF_CALLBACK_TYPE_CANCEL_FETCH_DATA = 2;
    public const uint CF_CALLBACK_TYPE_NOTIFY_FILE_OPEN_COMPLETION = 5;
    public const uint CF_CALLBACK_TYPE_NONE = 0xFFFFFFFF;

    /// <summary>
    /// Connect flags are single bits that combine with OR, for example 0x2 | 0x4 = 0x6 asks for
    /// both process info and full file paths.
    /// </summary>
    public const uint CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO = 0x00000002;
    public const uint CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH = 0x00000004;
    public const uint CF_CONNECT_FLAG_BLOCK_SELF_IMPLICIT_HYDRATION = 0x00000008;

    public const uint CF_OPERATION_TYPE_TRANSFER_DATA = 0;

    /// <summary>
    /// Create and convert flags are separate sets, and MARK_IN_SYNC is 0x2 in one and 0x1 in the
    /// other, so each must go only to its own call.
    /// </summary>
    public const uint CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x00000001;
    public const uint CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 0x00000002;
    public const uint CF_CONVERT_FLAG_MARK_IN_SYNC = 0x00000001;

    // The NONE values of the other flag sets (cfapi.h), which the calls in CloudFile pass.
    public const uint CF_CREATE_FLAG_NONE = 0;
    public const uint CF_SET_IN_SYNC_FLAG_NONE = 0;
    public const uint CF_HYDRATE_FLAG_NONE = 0;
    public const uint CF_DEHYDRATE_FLAG_NONE = 0;
    public const uint CF_SET_PIN_FLAG_NONE = 0;
    public const uint CF_REVERT_FLAG_NONE = 0;

    public const uint CF_REGISTER_FLAG_UPDATE = 0x00000001;
    public const uint CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT = 0x00000002;
    public const uint CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT = 0x00000004;

    /// <summary>
    /// The hydration and population policies are ushort, unlike the uint in-sync policy mask.
    /// </summary>
    public const ushort CF_HYDRATION_POLICY_FULL = 2;
    public const ushort CF_POPULATION_POLICY_ALWAYS_FULL = 3;
    public const uint CF_INSYNC_POLICY_TRACK_ALL = 0xFFFFFF;

    public const uint CF_OPEN_FILE_FLAG_EXCLUSIVE = 0x00000001;
    public const uint CF_OPEN_FILE_FLAG_WRITE_ACCESS = 0x00000002;

    // Pin/in-sync/placeholder-info enum values (cfapi.h).
    public const uint CF_PIN_STATE_UNSPECIFIED = 0;
    public const uint CF_PIN_STATE_PINNED = 1;
    public const uint CF_PIN_STATE_UNPINNED = 2;
    public const uint CF_IN_SYNC_STATE_IN_SYNC = 1;
    public const uint CF_PLACEHOLDER_INFO_BASIC = 0;

    /// <summary>
    /// These NTSTATUS values have the high bit set, so unchecked casts are needed to store them as
    /// negative ints.
    /// </summary>
    public const int STATUS_SUCCESS = 0;
    public const int STATUS_UNSUCCESSFUL = unchecked((int)0xC0000001);
    public const int STATUS_CLOUD_FILE_ACCESS_DENIED = unchecked((int)0xC000CF18);

    /// <summary>
    /// This is the HRESULT form of a more-data result, which a CfGetPlaceholderInfo caller can
    /// compare against when its buffer is too small.
    /// </summary>
    public const int HR_ERROR_MORE_DATA = unchecked((int)0x800700EA);

    public const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
    public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
    public const uint FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000;

    /// <summary>
    /// The `in` parameters pass both structs by reference, so the native side reads the caller's
    /// own instances.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int CfRegisterSyncRoot(
        string SyncRootPath,
        in CF_SYNC_REGISTRATION Registration,
        in CF_SYNC_POLICIES Policies,
        uint RegisterFlags);

    [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int CfUnregisterSyncRoot(string SyncRootPath);

    /// <summary>
    /// CallbackTable is a raw pointer, so the table must stay alive and in place while connected,
    /// and ConnectionKey is the value CfDisconnectSyncRoot later takes.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int CfConnectSyncRoot(
        string SyncRootPath,
        CF_CALLBACK_REGISTRATION* CallbackTable,
        IntPtr CallbackContext,
        uint ConnectFlags,
        out long ConnectionKey);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern int CfDisconnectSyncRoot(long ConnectionKey);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern int CfExecute(
        in CF_OPERATION_INFO OpInfo,
        ref CF_OPERATION_PARAMETERS OpParams);

    /// <summary>
    /// EntriesProcessed tells how many of PlaceholderCount entries were handled, which lets a
    /// partial batch be detected.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int CfCreatePlaceholders(
        string BaseDirectoryPath,
        CF_PLACEHOLDER_CREATE_INFO* PlaceholderArray,
        uint PlaceholderCount,
        uint CreateFlags,
        out uint EntriesProcessed);

    /// <summary>
    /// The caller owns InfoBuffer, and ReturnedLength reports how many bytes of it were filled.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true, SetLastError = false)]
    public static extern unsafe int CfGetPlaceholderInfo(
        IntPtr FileHandle,
        uint InfoClass,
        byte* InfoBuffer,
        uint InfoBufferLength,
        out uint ReturnedLength);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern unsafe int CfConvertToPlaceholder(
        IntPtr FileHandle,
        byte* FileIdentity,
        uint FileIdentityLength,
        uint ConvertFlags,
        out long ConvertUsn,
        IntPtr Overlapped);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern int CfSetInSyncState(
        IntPtr FileHandle,
        uint InSyncState,
        uint InSyncFlags,
        IntPtr InSyncUsn);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern int CfSetPinState(
        IntPtr FileHandle,
        uint PinState,
        uint PinFlags,
        IntPtr Overlapped);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern int CfHydratePlaceholder(
        IntPtr FileHandle,
        long StartingOffset,
        long Length,
        uint HydrateFlags,
        IntPtr Overlapped);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern int CfDehydratePlaceholder(
        IntPtr FileHandle,
        long StartingOffset,
        long Length,
        uint DehydrateFlags,
        IntPtr Overlapped);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern int CfRevertPlaceholder(
        IntPtr FileHandle,
        uint RevertFlags,
        IntPtr Overlapped);

    /// <summary>
    /// The handle this returns is a protected handle, not a Win32 one, and is closed with
    /// CfCloseHandle.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int CfOpenFileWithOplock(string FilePath, uint Flags, out IntPtr ProtectedHandle);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern IntPtr CfGetWin32HandleFromProtectedHandle(IntPtr ProtectedHandle);

    /// <summary>
    /// U1 matches a one-byte native boolean, and a false result means the handle was not
    /// referenced, so no matching release should follow.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool CfReferenceProtectedHandle(IntPtr ProtectedHandle);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern void CfReleaseProtectedHandle(IntPtr ProtectedHandle);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern void CfCloseHandle(IntPtr FileHandle);
}
