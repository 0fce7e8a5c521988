/*
 * Connects a drive to one Azure Blob Storage container and exposes listing, ranged reads, uploads
 * and existence checks against it. CreateAsync chooses between a pasted SAS container URL and an
 * Entra ID token credential based on cfg.Auth. After an interactive sign-in, the Entra path saves
 * an AuthenticationRecord in the drive's state directory so that later silent opens can reuse the
 * cached account. Silent credentials are wrapped in SignInGuard, which turns token failures into
 * SignInRequiredException with a re-sign-in message.
 */
using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.Identity.Broker;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using DRALATO.BlobDrive.Core;

namespace DRALATO.BlobDrive.Providers;

/// <summary>
/// Azure Blob Storage as a drive backend.
/// - Sign-in: Microsoft Entra ID via MSAL, using the Windows web account manager
///   (WAM) so the user gets the native Windows account picker / PIN prompt.
/// - SAS: a complete container URL pasted by the user in Settings.
/// </summary>
public sealed class AzureBlobProvider : IStorageProvider
{
    /// <summary>
    /// Fixed at construction; every operation resolves a per-key blob client from it.
    /// </summary>
    private readonly BlobContainerClient _container;

    private AzureBlobProvider(BlobContainerClient container, string description)
    {
        _container = container;
        Description = description;
    }

    public string Description { get; }

    public static async Task<AzureBlobProvider> CreateAsync(
        AzureConfig cfg, string? sasUrl, string stateDir, IntPtr? signInWindow, CancellationToken ct)
    {
        // Compared case-insensitively; any other value, including null, falls through to the Entra
        // path.
        if (string.Equals(cfg.Auth, "Sas", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(sasUrl))
                throw new InvalidOperationException(
                    "No SAS token has been saved. Paste it in Settings.");
            // The SAS URL already contains everything needed (account, container, signature).
            var sasClient = new BlobContainerClient(new Uri(sasUrl));
            // The description comes from the account and container parsed out of the SAS URL;
            // cfg.AccountUrl and cfg.Container are not used in this mode.
            return new AzureBlobProvider(sasClient,
                $"Azure (SAS) {sasClient.AccountName}/{sasClient.Name}");
        }

        if (string.IsNullOrWhiteSpace(cfg.AccountUrl) || string.IsNullOrWhiteSpace(cfg.Container))
            throw new InvalidOperationException(
                "Azure drive needs a container URL.");

        var credential = await GetEntraCredentialAsync(cfg, stateDir, signInWindow, ct);
        var uri = new Uri(cfg.AccountUrl.TrimEnd('/') + "/" + cfg.Container);
        var client = new BlobContainerClient(uri, credential);
        return new AzureBlobProvider(client,
            $"Azure (Entra) {client.AccountName}/{client.Name}");
    }

    private static string RecordPath(string stateDir) =>
        Path.Combine(stateDir, "entra-account.json");

    private static async Task<TokenCredential> GetEntraCredentialAsync(
        AzureConfig cfg, string stateDir, IntPtr? signInWindow, CancellationToken ct)
    {
        // Creates the directory if it is missing, before the record is read or written.
        Directory.CreateDirectory(stateDir);
        string recordPath = RecordPath(stateDir);

        AuthenticationRecord? record = null;
        // On first use there is no record, so silent mode has no account to renew.
        if (File.Exists(recordPath))
        {
            await using var stream = File.OpenRead(recordPath);
            record = await AuthenticationRecord.DeserializeAsync(stream, ct);
        }

        // true  = show the Windows account picker (connect / test)
        // false = silent renewal with the cached account (file open) — if that fails,
        //         the file open fails quickly instead of flashing a broker card.
        bool signInNow = signInWindow.HasValue;
        // UseDefaultBrokerAccount is set only for an interactive first sign-in with no saved
        // record. DisableAutomaticAuthentication in silent mode makes token requests throw
        // AuthenticationRequiredException instead of opening a prompt.
        var options = new InteractiveBrowserCredentialBrokerOptions(signInWindow ?? IntPtr.Zero)
        {
            TokenCachePersistenceOptions = new TokenCachePersistenceOptions { Name = "DRALATO.BlobDrive" },
            DisableAutomaticAuthentication = !signInNow,
            UseDefaultBrokerAccount = signInNow && record == null,
        };
        // The record is attached only in silent mode; an interactive sign-in lets the user pick
        // again and then overwrites the file.
        if (record != null && !signInNow)
            options.AuthenticationRecord = record;
        // Blank values leave the library's default tenant and client in place.
        if (!string.IsNullOrWhiteSpace(cfg.TenantId)) options.TenantId = cfg.TenantId;
        if (!string.IsNullOrWhiteSpace(cfg.ClientId)) options.ClientId = cfg.ClientId;

        var credential = new InteractiveBrowserCredential(options);

        if (signInNow)
        {
            Log.Info("Signing in to Azure Storage with the Windows account manager");
            // Forces the prompt now, so the record is written before the method returns;
            // File.Create truncates any earlier record. This credential is returned unwrapped.
            var authRecord = await credential.AuthenticateAsync(
                new TokenRequestContext(StorageScope), ct);
            await using var stream = File.Create(recordPath);
            await authRecord.SerializeAsync(stream, ct);
            return credential;
        }

        // Silent renewal only. If the cache cannot be renewed without UI, leave an
        // actionable message instead of the SDK's generic error.
        if (record == null)
        {
            // With a null inner credential, every token request fails with this message, so the
            // error surfaces on the first storage call rather than here.
            return new SignInGuard(null,
                "Not signed in yet. Open Settings and click Test connection to sign in.");
        }

        return new SignInGuard(credential,
            "Sign-in expired. Open Settings and click Test connection to sign in again.");
    }

    public async IAsyncEnumerable<RemoteItem> ListAsync(
        string prefix, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // An empty prefix becomes null to list the whole container. No delimiter is passed, so
        // nested names come back flat.
        await foreach (var blob in _container.GetBlobsAsync(
            BlobTraits.None, BlobStates.None, string.IsNullOrEmpty(prefix) ? null : prefix, ct))
        {
            // A missing length maps to 0, a missing LastModified to the current time, and a
            // missing ETag to null.
            yield return new RemoteItem(
                blob.Name,
                blob.Properties.ContentLength ?? 0,
                blob.Properties.LastModified ?? DateTimeOffset.UtcNow,
                blob.Properties.ETag?.ToString());
        }
    }

    public async Task<Stream> OpenReadAsync(string key, long offset, long length, CancellationToken ct)
    {
        var client = _container.GetBlobClient(key);
        // Requests the byte range from offset to offset + length - 1; for example, offset 100 and
        // length 50 reads bytes 100–149. The caller owns the returned stream.
        var response = await client.DownloadStreamingAsync(
            new BlobDownloadOptions { Range = new HttpRange(offset, length) }, ct);
        return response.Value.Content;
    }

    public async Task UploadAsync(string key, string localPath, CancellationToken ct)
    {
        var client = _container.GetBlobClient(key);
        // overwrite: true replaces an existing blob with the same key.
        await client.UploadAsync(localPath, overwrite: true, ct);
    }

    public async Task<bool> ExistsAsync(string key, CancellationToken ct)
    {
        var client = _container.GetBlobClient(key);
        var response = await client.ExistsAsync(ct);
        // A missing blob yields false rather than an exception.
        return response.Value;
    }

    public void Dispose()
    {
        // Nothing to clean up.
    }

    /// <summary>
    /// Used only for the interactive AuthenticateAsync call; ".default" requests the app's
    /// configured Azure Storage permissions.
    /// </summary>
    private static readonly string[] StorageScope = { "https://storage.azure.com/.default" };

    /// <summary>
    /// Wraps the sign-in credential and turns authentication failures into a
    /// clear re-sign-in message.
    /// </summary>
    private sealed class SignInGuard : TokenCredential
    {
        private readonly TokenCredential? _inner;
        private readonly string _message;

        public SignInGuard(TokenCredential? inner, string message)
        {
            _inner = inner;
            _message = message;
        }

        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            // Synchronous client calls reach this method and async calls reach GetTokenAsync; both
            // map failures the same way, and other exceptions pass through unchanged.
            if (_inner is null) throw new SignInRequiredException(_message, null);
            try { return _inner.GetToken(requestContext, cancellationToken); }
            catch (AuthenticationRequiredException ex) { throw new SignInRequiredException(_message, ex); }
            catch (AuthenticationFailedException ex) { throw new SignInRequiredException(_message + " (" + ex.Message + ")", ex); }
        }

        public override async ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            // AuthenticationRequiredException means renewal would need UI;
            // AuthenticationFailedException also appends the library's message.
            if (_inner is null) throw new SignInRequiredException(_message, null);
            try { return await _inner.GetTokenAsync(requestContext, cancellationToken); }
            catch (AuthenticationRequiredException ex) { throw new SignInRequiredException(_message, ex); }
            catch (AuthenticationFailedException ex) { throw new SignInRequiredException(_message + " (" + ex.Message + ")", ex); }
        }
    }
}
