using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DRALATO.BlobDrive.Interop;

/// <summary>
/// The handful of kernel32 bindings the cldapi layer relies on that .NET BCL doesn't expose cleanly.
/// </summary>
internal static class Kernel32
{
    /// <summary>FILE_READ_DATA.</summary>
    public const uint FILE_READ_DATA = 0x0001;
    /// <summary>FILE_READ_ATTRIBUTES.</summary>
    public const uint FILE_READ_ATTRIBUTES = 0x0080;
    /// <summary>FILE_WRITE_ATTRIBUTES.</summary>
    public const uint FILE_WRITE_ATTRIBUTES = 0x0100;
    /// <summary>WRITE_DAC.</summary>
    public const uint WRITE_DAC = 0x00040000;
    /// <summary>
    /// Sharing every mode keeps these opens from failing while an application has the same file
    /// open.
    /// </summary>
    public const uint FILE_SHARE_ALL = 0x00000007; // FILE_SHARE_READ|WRITE|DELETE
    public const uint OPEN_EXISTING = 3;
    /// <summary>
    /// CreateFileW can open a directory only with this flag, so folder placeholders can be queried
    /// and updated too.
    /// </summary>
    public const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    public const uint FILE_FLAG_NONE = 0;

    /// <summary>
    /// SetLastError lets Marshal.GetHRForLastWin32Error report why this call failed. A failed open
    /// returns a handle whose IsInvalid is true, not null.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    public static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);
}

/// <summary>
/// A FILE_BASIC_INFO marshal target.
/// </summary>
internal struct FILE_BASIC_INFO
{
    /// <summary>
    /// FILETIME values, which are 100 ns ticks since 1601 UTC, as ToFileTimeUtc produces.
    /// </summary>
    public long CreationTime;
    public long LastAccessTime;
    public long LastWriteTime;
    public long ChangeTime;
    public uint FileAttributes;
}
