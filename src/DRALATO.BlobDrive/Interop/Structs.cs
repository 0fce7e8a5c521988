/*
 * Managed mirrors of the Windows Cloud Files API structures handed to native calls. With default
 * sequential layout the field order, types and padding must match the native definitions exactly,
 * or the native side reads fields from the wrong offsets. Each StructSize and ParamSize is filled
 * in by the caller before a call. The nint fields are raw pointers to memory that has to stay
 * pinned or allocated for as long as the native call uses it. Two parameter unions use explicit
 * layout, with the union starting at offset 8.
 */
using System.Runtime.InteropServices;

namespace DRALATO.BlobDrive.Interop;

/// <summary>
/// ProviderName and ProviderVersion point to null-terminated UTF-16 strings; the identity pointers
/// are optional byte blobs whose lengths are in bytes.
/// </summary>
internal struct CF_SYNC_REGISTRATION
{
    public uint StructSize;
    public nint ProviderName;
    public nint ProviderVersion;
    public nint SyncRootIdentity;
    public uint SyncRootIdentityLength;
    public nint FileIdentity;
    public uint FileIdentityLength;
    public Guid ProviderId;
}

/// <summary>
/// Each policy is a primary value plus a modifier. RegisterRaw sets only HydrationPrimary,
/// PopulationPrimary and InSync, and leaves the rest zero.
/// </summary>
internal struct CF_SYNC_POLICIES
{
    public uint StructSize;
    public ushort HydrationPrimary;
    public ushort HydrationModifier;
    public ushort PopulationPrimary;
    public ushort PopulationModifier;
    public uint InSync;
    public uint HardLink;
    public uint PlaceholderManagement;
}

internal struct CF_CALLBACK_INFO
{
    public uint StructSize;
    /// <summary>
    /// ConnectionKey, TransferKey and RequestKey match the same-named fields of CF_OPERATION_INFO
    /// used when answering a callback.
    /// </summary>
    public long ConnectionKey;
    public nint CallbackContext;
    public nint VolumeGuidName;
    public nint VolumeDosName;
    public uint VolumeSerialNumber;
    public long SyncRootFileId;
    public nint SyncRootIdentity;
    public uint SyncRootIdentityLength;
    public long FileId;
    public long FileSize;
    public nint FileIdentity;
    public uint FileIdentityLength;
    public nint NormalizedPath;
    public long TransferKey;
    public byte PriorityHint;
    public nint CorrelationVector;
    public nint ProcessInfo;
    public long RequestKey;
}

[StructLayout(LayoutKind.Explicit)]
internal struct CF_CALLBACK_PARAMETERS
{
    // The first uint is the size of whichever union member follows.
    [FieldOffset(0)] public uint ParamSize;
    /// <summary>
    /// The union starts at 8, not 4, because its members hold 8-byte longs that are 8-byte aligned.
    /// Cancel and FetchData overlap, so only the one matching the callback type holds meaningful
    /// data.
    /// </summary>
    [FieldOffset(8)] public CF_CALLBACK_PARAMETERS_CANCEL Cancel;
    [FieldOffset(8)] public CF_CALLBACK_PARAMETERS_FETCHDATA FetchData;
}

internal struct CF_CALLBACK_PARAMETERS_CANCEL
{
    public uint Flags;
    // Cancel.FetchData, the only member of its union: the range no longer needed.
    public long FileOffset;
    public long Length;
}

/// <summary>
/// The Required range is what the request needs delivered; the Optional range is extra data that
/// may be sent along with it.
/// </summary>
internal struct CF_CALLBACK_PARAMETERS_FETCHDATA
{
    public uint Flags;
    public long RequiredFileOffset;
    public long RequiredLength;
    public long OptionalFileOffset;
    public long OptionalLength;
    public long LastDehydrationTime;
    public uint LastDehydrationReason;
}

internal struct CF_FS_METADATA
{
    public FILE_BASIC_INFO BasicInfo;
    public long FileSize;
}

[StructLayout(LayoutKind.Explicit)]
internal struct CF_OPERATION_PARAMETERS
{
    // CfExecute validates this against (field offset + struct size) of whichever
    // union member is supplied, so it cannot stay 0.
    [FieldOffset(0)] public uint ParamSize;
    [FieldOffset(8)] public CF_OPERATION_PARAMETERS_TRANSFERDATA TransferData;
    /// <summary>
    /// 40 is the union offset 8 plus the 32-byte TRANSFERDATA on 64-bit: Flags 4 + CompletionStatus
    /// 4 + Buffer 8 + Offset 8 + Length 8.
    /// </summary>
    public const uint TransferDataSize = 40; // CF_SIZE_OF_OP_PARAM(TransferData)
}

internal struct CF_OPERATION_PARAMETERS_TRANSFERDATA
{
    public uint Flags;
    public int CompletionStatus;
    public nint Buffer;
    public long Offset;
    public long Length;
}

internal struct CF_OPERATION_INFO
{
    public uint StructSize;
    public uint Type;
    public long ConnectionKey;
    public long TransferKey;
    public nint CorrelationVector;
    public nint SyncStatus;
    public long RequestKey;
}

/// <summary>
/// Callback holds a native function pointer, which has to stay valid for as long as the connection
/// that registered it is open.
/// </summary>
internal struct CF_CALLBACK_REGISTRATION
{
    public uint Type;
    public nint Callback;
}

/// <summary>
/// RelativeFileName points to a UTF-16 name relative to the folder passed to the create call, and
/// Result is written back per entry.
/// </summary>
internal struct CF_PLACEHOLDER_CREATE_INFO
{
    public nint RelativeFileName;
    public CF_FS_METADATA FsMetadata;
    public nint FileIdentity;
    public uint FileIdentityLength;
    public uint Flags;
    public int Result;
    public long CreateUsn;
}

internal struct CF_PLACEHOLDER_BASIC_INFO
{
    public uint PinState;
    public uint InSyncState;
    public long FileId;
    public long SyncRootFileId;
    /// <summary>
    /// The fields sit at offsets 0, 4, 8, 16 and 24, so the identity bytes begin at 28: a 16-byte
    /// identity needs a 44-byte buffer.
    /// </summary>
    public uint FileIdentityLength;
    // Variable-length base struct: FileIdentity[1] starts here and CfGetPlaceholderInfo
    // writes up to FileIdentityLength bytes INTO the struct - so every buffer we pass must
    // be FileIdentityOffset + FileIdentityLength long or it overruns the heap.
    public const int FileIdentityOffset = 28;
}

/// <summary>
/// This is the structure that CF_CALLBACK_INFO.ProcessInfo points to, describing the process behind
/// a callback.
/// </summary>
internal struct CF_PROCESS_INFO
{
    public uint StructSize;
    public uint ProcessId;
    public nint ImagePath;
    public nint PackageName;
    public nint ApplicationId;
    public nint CommandLine;
    public uint SessionId;
}
