namespace DRALATO.BlobDrive.Core;

/// <summary>One object in storage, as a listing returns it.</summary>
public sealed record RemoteItem(string Key, long Size, DateTimeOffset LastModified, string? ETag);
