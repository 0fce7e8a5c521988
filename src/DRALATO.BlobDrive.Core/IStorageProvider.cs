/*
 * Abstracts a disposable, key-addressed remote store that can be listed asynchronously by prefix,
 * read over a byte range, written from a local file, and checked for a key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DRALATO.BlobDrive.Core;

public interface IStorageProvider : IDisposable
{
    string Description { get; }
    IAsyncEnumerable<RemoteItem> ListAsync(string prefix, CancellationToken ct);
    Task<Stream> OpenReadAsync(string key, long offset, long length, CancellationToken ct);
    Task UploadAsync(string key, string localPath, CancellationToken ct);
    Task<bool> ExistsAsync(string key, CancellationToken ct);
}
