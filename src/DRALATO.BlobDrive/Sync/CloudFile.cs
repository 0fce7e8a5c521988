using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using DRALATO.BlobDrive.Interop;

namespace DRALATO.BlobDrive.Sync;

/// <summary>Placeholder state of one file or folder as the kernel sees it.</summary>
internal sealed record PlaceholderState(uint PinState, bool InSync, string? Identity)
{
    public bool Pinned => PinState == CldApi.CF_PIN_STATE_PINNED;
    public bool Unpinned => PinState == CldApi.CF_PIN_STATE_UNPINNED;
}

/// <summary>
/// Entry points that apply to a placeholder regardless of which provider created it — used by the
/// drive cleanup on detach, where the owning extension may no longer be running.
/// </summary>
internal static class CloudFile
{
    /// <summary>Bytes for a basic-info query including the in-line identity.</summary>
    private const int InfoBufferSize = 4160;

    /// <summary>Offset of the in-line identity inside CF_PLACEHOLDER_BASIC_INFO.</summary>
    private const int IdentityOffset = CF_PLACEHOLDER_BASIC_INFO.FileIdentityOffset;

    /// <summary>
    /// 4160 - 28 = 4132: the most identity bytes the buffer can hold after the fixed fields.
    /// </summary>
    private const uint MaxIdentityLength = InfoBufferSize - IdentityOffset;

    /// <summary>FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS, which FileAttributes has no member for.</summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)CldApi.FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS;

    /// <summary>True when the file's data is on disk — cloud-only files carry the recall-on-data-access attribute.</summary>
    public static bool IsHydrated(FileAttributes attributes) => (attributes & RecallOnDataAccess) == 0;

    /// <summary>Current state of a file, or null when it isn't a placeholder of ours.</summary>
    public static unsafe PlaceholderState? GetState(string path)
    {
        // Only attribute access is requested. Backup semantics lets folders be opened as well. Any
        // open failure, such as a missing file, returns null.
        using var handle = Kernel32.CreateFileW(path, Kernel32.FILE_READ_ATTRIBUTES, Kernel32.FILE_SHARE_ALL, nint.Zero, Kernel32.OPEN_EXISTING, Kernel32.FILE_FLAG_BACKUP_SEMANTICS, nint.Zero);
        if (handle.IsInvalid) return null;

        var buffer = stackalloc byte[InfoBufferSize];
        int hr = CldApi.CfGetPlaceholderInfo(handle.DangerousGetHandle(),
            CldApi.CF_PLACEHOLDER_INFO_BASIC, buffer, InfoBufferSize, out _);
        // With ERROR_MORE_DATA the fixed fields are still filled and only the identity is cut
        // short. Every other failure means no placeholder.
        if (hr < 0 && hr != CldApi.HR_ERROR_MORE_DATA) return null; // not a placeholder

        var basic = (CF_PLACEHOLDER_BASIC_INFO*)buffer;
        // FileIdentityLength can exceed what fit, for example 5000 against 4132, so the read is
        // clamped to bytes actually in the buffer.
        int identityLength = (int)Math.Min(basic->FileIdentityLength, MaxIdentityLength);
        // Decoded as UTF-8 to match how Create and ConvertToPlaceholder encode it. An empty
        // identity becomes null.
        string? identity = identityLength > 0 ? System.Text.Encoding.UTF8.GetString(buffer + IdentityOffset, identityLength) : null;

        return new PlaceholderState(basic->PinState, basic->InSyncState == CldApi.CF_IN_SYNC_STATE_IN_SYNC, identity);
    }

    /// <summary>Create a cloud-only file placeholder inside <paramref name="parentFolder"/>.</summary>
    public static void CreateFilePlaceholder(string parentFolder, string fileName, string identity, long size, DateTimeOffset lastModified)
    {
        // BasicInfo expects FILETIME values.
        long fileTime = lastModified.UtcDateTime.ToFileTimeUtc();
        // Created in sync, so OnLocalChange and the sync pass never take a new placeholder for a
        // local edit to upload.
        Create(parentFolder, fileName, identity, size, fileTime, CldApi.FILE_ATTRIBUTE_NORMAL, CldApi.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC);
    }

    /// <summary>Create a folder placeholder whose contents are created up front rather than on demand.</summary>
    public static void CreateFolderPlaceholder(string parentFolder, string folderName, string identity)
    {
        // Folders are given no remote timestamp, so they carry creation time.
        long now = DateTime.UtcNow.ToFileTimeUtc();
        // On-demand population is off because the sync pass creates every child itself, and no
        // callback for listing folders is registered.
        Create(parentFolder, folderName, identity, 0, now,
            CldApi.FILE_ATTRIBUTE_DIRECTORY,
            CldApi.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC | CldApi.CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION);
    }

    private static unsafe void Create(string parentFolder, string name, string identity, long size, long fileTime, uint attributes, uint flags)
    {
        byte[] id = System.Text.Encoding.UTF8.GetBytes(identity);
        // Fixing a string yields a null-terminated char pointer. Both pointers are valid only
        // inside this block, so the call must stay within it.
        fixed (char* namePtr = name)
        fixed (byte* idPtr = id)
        {
            var info = new CF_PLACEHOLDER_CREATE_INFO
            {
                RelativeFileName = (nint)namePtr,
                FileIdentity = (nint)idPtr,
                FileIdentityLength = (uint)id.Length,
                Flags = flags
            };
            // Zero for folders.
            info.FsMetadata.FileSize = size;
            info.FsMetadata.BasicInfo.CreationTime = fileTime;
            info.FsMetadata.BasicInfo.LastWriteTime = fileTime;
            info.FsMetadata.BasicInfo.ChangeTime = fileTime;
            info.FsMetadata.BasicInfo.LastAccessTime = fileTime;
            info.FsMetadata.BasicInfo.FileAttributes = attributes;

            // One entry. The call's return value and the entry's Result are both checked, since
            // either can carry the failure.
            int hr = CldApi.CfCreatePlaceholders(parentFolder, &info, 1, CldApi.CF_CREATE_FLAG_NONE, out _);
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
            if (info.Result < 0) Marshal.ThrowExceptionForHR(info.Result);
        }
    }

    /// <summary>
    /// Convert a regular file in place into a placeholder. Content stays; only the reparse point
    /// and in-sync state are added. Used when adopting an existing local folder as a drive.
    /// </summary>
    public static unsafe void ConvertToPlaceholder(string path, string identity)
    {
        byte[] id = System.Text.Encoding.UTF8.GetBytes(identity);
        using var handle = OpenForWrite(path);
        fixed (byte* idPtr = id)
        {
            // Marked in sync because the caller has just uploaded this content.
            int hr = CldApi.CfConvertToPlaceholder(handle.DangerousGetHandle(), idPtr, (uint)id.Length,
                CldApi.CF_CONVERT_FLAG_MARK_IN_SYNC, out _, nint.Zero);
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        }
    }

    /// <summary>Mark an existing placeholder as matching the content in Azure.</summary>
    public static void MarkInSync(string path)
    {
        using var handle = OpenForWrite(path);
        int hr = CldApi.CfSetInSyncState(handle.DangerousGetHandle(), CldApi.CF_IN_SYNC_STATE_IN_SYNC, CldApi.CF_SET_IN_SYNC_FLAG_NONE, nint.Zero);
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    /// <summary>Fetch a placeholder's content now.</summary>
    public static void Hydrate(string path)
    {
        // No backup semantics here, so a directory fails to open and this throws.
        using var handle = Kernel32.CreateFileW(path, Kernel32.FILE_READ_DATA | Kernel32.FILE_READ_ATTRIBUTES, Kernel32.FILE_SHARE_ALL, nint.Zero, Kernel32.OPEN_EXISTING, Kernel32.FILE_FLAG_NONE, nint.Zero);
        if (handle.IsInvalid) throw new IOException($"Can't open {path}", Marshal.GetHRForLastWin32Error());

        // Offset 0 and length -1 request the whole file.
        int hr = CldApi.CfHydratePlaceholder(handle.DangerousGetHandle(), 0, -1, CldApi.CF_HYDRATE_FLAG_NONE, nint.Zero);
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    /// <summary>
    /// Remove local content but keep the placeholder. Fails, without waiting, if something has a
    /// handle open on the file: a virtual drive can't dehydrate from underneath an application.
    /// </summary>
    public static bool TryDehydrate(string path, bool resetPinState)
    {
        // An exclusive open fails while any other handle is open on the file. That failure is what
        // makes an in-use file return false.
        int hr = CldApi.CfOpenFileWithOplock(path, CldApi.CF_OPEN_FILE_FLAG_EXCLUSIVE | CldApi.CF_OPEN_FILE_FLAG_WRITE_ACCESS, out nint protectedHandle);
        if (hr < 0) return false; // probably in use

        try
        {
            // The Win32 handle below may be used only while this reference is held.
            if (!CldApi.CfReferenceProtectedHandle(protectedHandle)) return false;
            try
            {
                nint win32Handle = CldApi.CfGetWin32HandleFromProtectedHandle(protectedHandle);
                // Offset 0 and length -1 drop the whole file's content.
                hr = CldApi.CfDehydratePlaceholder(win32Handle, 0, -1, CldApi.CF_DEHYDRATE_FLAG_NONE, nint.Zero);
                if (hr < 0) return false;

                // Clears the Unpinned request. Otherwise ApplyPinStates would drop the content
                // again on every pass after the file is next opened. Its result is ignored because
                // the dehydration already succeeded.
                if (resetPinState) CldApi.CfSetPinState(win32Handle, CldApi.CF_PIN_STATE_UNSPECIFIED, CldApi.CF_SET_PIN_FLAG_NONE, nint.Zero);
                return true;
            }
            finally { CldApi.CfReleaseProtectedHandle(protectedHandle); }
        }
        finally { CldApi.CfCloseHandle(protectedHandle); }
    }

    /// <summary>Turn a placeholder back into an ordinary file, keeping whatever content it has.</summary>
    public static bool TryRevert(string path)
    {
        try
        {
            // Any failure, including the open itself, returns false.
            using var handle = OpenForWrite(path);
            return CldApi.CfRevertPlaceholder(handle.DangerousGetHandle(), CldApi.CF_REVERT_FLAG_NONE, nint.Zero) >= 0;
        }
        catch { return false; }
    }

    private static SafeFileHandle OpenForWrite(string path)
    {
        var handle = Kernel32.CreateFileW(path, Kernel32.WRITE_DAC | Kernel32.FILE_WRITE_ATTRIBUTES | Kernel32.FILE_READ_ATTRIBUTES, Kernel32.FILE_SHARE_ALL, nint.Zero, Kernel32.OPEN_EXISTING, Kernel32.FILE_FLAG_BACKUP_SEMANTICS, nint.Zero);
        if (handle.IsInvalid)
        {
            // Read before Dispose so the last error is still this open's.
            int error = Marshal.GetHRForLastWin32Error();
            handle.Dispose();
            throw new IOException($"Can't open {path} for update", error);
        }
        return handle;
    }
}
