/*
 * Opens real drives through ProviderFactory against the local S3 and Azurite servers shared
 * through the "servers" collection, and runs one upload, list, ranged read and existence round
 * trip on each. A separate test checks that a drive missing its credentials fails with a message
 * specific to its provider, and that for Entra sign-in the failure comes only on first use.
 */
using System.Text;
using Amazon.Runtime;
using Amazon.S3;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Providers;

namespace DRALATO.BlobDrive.Tests;

/// <summary>Each provider through ProviderFactory, as DriveEditor and DriveHost open a drive.</summary>
[Collection("servers")]
public sealed class ProviderTests(Servers servers)
{
    // Azurite's well-known development account; its key is published with the emulator.
    private const string DevAccount = "devstoreaccount1";
    private const string DevKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Builds the secret lookup ProviderFactory expects: it ignores its first argument and returns
    /// the value only when asked for the given secret name.
    /// </summary>
    private static Func<string, string, string?> Secret(string name, string? value) =>
        (_, n) => n == name ? value : null;

    [Fact]
    public async Task S3DriveUploadsListsReadsRangesAndChecksExistence()
    {
        // Path style is forced because the local server is addressed by IP and port, so the bucket
        // cannot be part of the host name.
        var s3 = new S3Config { ServiceUrl = $"http://127.0.0.1:{servers.S3Port}", Region = "us-east-1", Bucket = "photos", AccessKeyId = "test", ForcePathStyle = true };
        // The bucket is created with a separate client first, since the provider under test only
        // works with a bucket that already exists.
        using (var admin = new AmazonS3Client(new BasicAWSCredentials("test", "secret"),
                   new AmazonS3Config { ServiceURL = s3.ServiceUrl, ForcePathStyle = true, AuthenticationRegion = "us-east-1" }))
            await admin.PutBucketAsync("photos");

        var drive = new DriveConfig { Name = "Archive", Provider = "S3", S3 = s3 };
        using var provider = await ProviderFactory.CreateAsync(drive, Secret(ProviderFactory.S3Secret, "secret"), None);
        await AssertDriveWorks(provider);
    }

    [Fact]
    public async Task AzureSasDriveUploadsListsReadsRangesAndChecksExistence()
    {
        var service = new BlobServiceClient(new Uri($"http://127.0.0.1:{servers.AzuritePort}/{DevAccount}"),
            new StorageSharedKeyCredential(DevAccount, DevKey));
        var container = service.GetBlobContainerClient("photos");
        await container.CreateIfNotExistsAsync();
        // A container-scoped token with every permission for one hour, signed with the account
        // key; ToString gives the query without its "?", which is added below.
        var token = new BlobSasBuilder(BlobContainerSasPermissions.All, DateTimeOffset.UtcNow.AddHours(1)) { BlobContainerName = "photos" }
            .ToSasQueryParameters(new StorageSharedKeyCredential(DevAccount, DevKey)).ToString();

        // What DriveEditor.Build stores from the typed container URL and the pasted token.
        Assert.True(AzureUrl.TryParseContainerUrl($"http://127.0.0.1:{servers.AzuritePort}/{DevAccount}/photos", out var account, out var name, out _));
        var sasUrl = AzureUrl.NormaliseSas("?" + token, account + "/" + name);

        // Only the account URL and container are kept in the config; the token goes through the
        // secret lookup under ProviderFactory.SasSecret.
        var drive = new DriveConfig { Name = "Photos", Azure = new AzureConfig { Auth = "Sas", AccountUrl = account, Container = name } };
        using var provider = await ProviderFactory.CreateAsync(drive, Secret(ProviderFactory.SasSecret, sasUrl), None);
        await AssertDriveWorks(provider);
    }

    private static async Task AssertDriveWorks(IStorageProvider provider)
    {
        // Two uploads under different prefixes, so the listing of "raw/" proves that keys outside
        // the prefix are filtered out.
        var a = Path.GetTempFileName();
        var b = Path.GetTempFileName();
        await File.WriteAllTextAsync(a, "0123456789abcdef");
        await File.WriteAllTextAsync(b, "hello");
        await provider.UploadAsync("raw/2024/a.txt", a, None);
        await provider.UploadAsync("other/b.txt", b, None);

        var listed = new List<RemoteItem>();
        await foreach (var item in provider.ListAsync("raw/", None)) listed.Add(item);
        var only = Assert.Single(listed);
        // 16 is the byte length of "0123456789abcdef".
        Assert.Equal(("raw/2024/a.txt", 16L), (only.Key, only.Size));

        // The arguments are an offset and a length: starting at byte 4 and reading 6 bytes gives
        // "456789", whereas an end index of 6 would give only "456".
        await using (var stream = await provider.OpenReadAsync("raw/2024/a.txt", 4, 6, None))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
            Assert.Equal("456789", await reader.ReadToEndAsync());

        Assert.True(await provider.ExistsAsync("other/b.txt", None));
        Assert.False(await provider.ExistsAsync("other/missing.txt", None));
    }

    [Fact]
    public async Task DrivesWithoutCredentialsFailWithTheirOwnMessage()
    {
        // The lookup returns null for every name, so neither the S3 secret nor the SAS token can
        // be found.
        var s3 = new DriveConfig { Name = "Archive", Provider = "S3", S3 = new S3Config { Bucket = "b", AccessKeyId = "k" } };
        var e1 = await Assert.ThrowsAsync<InvalidOperationException>(() => ProviderFactory.CreateAsync(s3, Secret("", null), None));
        Assert.StartsWith("No S3 secret saved", e1.Message);

        var sas = new DriveConfig { Name = "Photos", Azure = new AzureConfig { Auth = "Sas" } };
        var e2 = await Assert.ThrowsAsync<InvalidOperationException>(() => ProviderFactory.CreateAsync(sas, Secret("", null), None));
        Assert.StartsWith("No SAS token has been saved", e2.Message);

        // https: the SDK won't send a token over http, and would refuse before asking for one.
        var entra = new DriveConfig { Name = "Raw", Azure = new AzureConfig { Auth = "Entra", AccountUrl = "https://127.0.0.1:1", Container = "raw" } };
        // Creating an Entra drive succeeds without any credential; the sign-in failure only
        // appears once the first listing is enumerated.
        using var provider = await ProviderFactory.CreateAsync(entra, Secret("", null), None);
        var e3 = await Assert.ThrowsAsync<SignInRequiredException>(async () => { await foreach (var _ in provider.ListAsync("", None)) { } });
        Assert.StartsWith("Not signed in yet", e3.Message);
    }
}
