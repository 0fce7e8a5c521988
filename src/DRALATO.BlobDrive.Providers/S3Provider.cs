/*
 * Wraps an S3 or S3-compatible bucket behind the storage-provider interface. The constructor
 * validates settings, builds one client and keeps the bucket name; every later call reuses that
 * client. Listing pages through keys, reads fetch a byte range, uploads go through the transfer
 * utility, and existence is a metadata request. Disposing the provider disposes the shared client.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using DRALATO.BlobDrive.Core;
using System.Runtime.CompilerServices;

namespace DRALATO.BlobDrive.Providers;

/// <summary>
/// AWS S3 OR an S3-compatible store (Cloudflare R2, MinIO, Wasabi) — same SigV4,
/// just ServiceUrl + path-style. R2 rejects the newer trailing-checksum uploads
/// (XAmzContentSHA256Mismatch), so checksums are computed/validated only when
/// the service demands them.
/// Auth: AccessKeyId (in config) + Secret Access Key (passed in by the caller).
/// </summary>
public sealed class S3Provider : IStorageProvider
{
    private readonly AmazonS3Client _s3;
    private readonly string _bucket;
    public string Description { get; }

    public S3Provider(S3Config cfg, string secretAccessKey)
    {
        // All checks run before the client exists, so a failed check leaves nothing to dispose.
        if (string.IsNullOrWhiteSpace(cfg.Bucket)) throw new InvalidOperationException("S3 drive needs a bucket.");
        if (string.IsNullOrWhiteSpace(cfg.AccessKeyId))
            throw new InvalidOperationException("S3 drive needs accessKeyId.");
        if (string.IsNullOrWhiteSpace(secretAccessKey))
            throw new InvalidOperationException("No S3 secret saved. Paste it into secretAccessKey in config.json.");

        AmazonS3Config s3cfg = new()
        {
            // Only compute/validate checksums when an operation demands one
            RequestChecksumCalculation = Amazon.Runtime.RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = Amazon.Runtime.ResponseChecksumValidation.WHEN_REQUIRED
        };
        if (string.IsNullOrWhiteSpace(cfg.ServiceUrl))
            s3cfg.RegionEndpoint = RegionEndpoint.GetBySystemName(cfg.Region);
        else
        {
            // S3-compatible endpoint (R2 / MinIO / Wasabi). Region here is just the
            // signing region, e.g. "auto" for R2.
            s3cfg.ServiceURL = cfg.ServiceUrl;
            s3cfg.AuthenticationRegion = cfg.Region;
            // Path-style and the signing region are applied only for a custom endpoint; plain AWS
            // uses only the region endpoint.
            s3cfg.ForcePathStyle = cfg.ForcePathStyle;
        }
        _s3 = new AmazonS3Client(new BasicAWSCredentials(cfg.AccessKeyId, secretAccessKey), s3cfg);
        _bucket = cfg.Bucket;
        Description = "S3 " + (string.IsNullOrWhiteSpace(cfg.ServiceUrl)
            ? $"aws:{cfg.Region}" : new Uri(cfg.ServiceUrl).Host) + $"/{cfg.Bucket}";
    }

    public async IAsyncEnumerable<RemoteItem> ListAsync(string prefix,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // A null token asks for the first page.
        string? token = null;
        do
        {
            ListObjectsV2Response r = await _s3.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = _bucket,
                Prefix = string.IsNullOrEmpty(prefix) ? null : prefix,
                ContinuationToken = token
            }, ct);
            foreach (S3Object o in r.S3Objects ?? [])
                yield return new RemoteItem(
                    o.Key,
                    o.Size ?? 0,
                    o.LastModified is { } lm ? new DateTimeOffset(lm.ToUniversalTime()) : DateTimeOffset.UtcNow,
                    o.ETag);
            // A page is the last one unless IsTruncated is true, so a null flag ends the loop.
            token = r.IsTruncated == true ? r.NextContinuationToken : null;
        } while (token != null);
    }

    public async Task<Stream> OpenReadAsync(string key, long offset, long length, CancellationToken ct)
    {
        // The range end is inclusive: offset 100 and length 50 request bytes 100–149.
        GetObjectResponse r = await _s3.GetObjectAsync(new GetObjectRequest
        {
            BucketName = _bucket,
            Key = key,
            ByteRange = new ByteRange(offset, offset + length - 1)
        }, ct);
        // The caller owns this stream and must dispose it.
        return r.ResponseStream;
    }

    public async Task UploadAsync(string key, string localPath, CancellationToken ct)
    {
        using TransferUtility transfer = new(_s3);
        // The transfer utility may split large files into multipart uploads.
        await transfer.UploadAsync(localPath, _bucket, key, ct);
    }

    public async Task<bool> ExistsAsync(string key, CancellationToken ct)
    {
        // Only a 404 means absent; any other failure propagates.
        try { await _s3.GetObjectMetadataAsync(_bucket, key, ct); return true; }
        catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound) { return false; }
    }

    public void Dispose() => _s3.Dispose();
}
