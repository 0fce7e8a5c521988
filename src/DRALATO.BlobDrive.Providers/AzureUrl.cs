using Azure.Storage.Blobs;

namespace DRALATO.BlobDrive.Providers;

/// <summary>What people paste for an Azure container: a container URL, a folder in it, or a SAS.</summary>
public static class AzureUrl
{
    /// <summary>
    /// Splits a container URL into the account URL (with the account segment for an emulator or
    /// IP-address URL), the container and the folder below it. False when there's no container.
    /// </summary>
    public static bool TryParseContainerUrl(string text, out string account, out string container, out string folder)
    {
        // Every false return leaves all three outputs as "".
        account = container = folder = "";
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return false;

        // BlobUriBuilder knows both the host-per-account and the path-per-account shapes.
        var parts = new BlobUriBuilder(uri);
        // A bare account URL has no container and is rejected.
        if (string.IsNullOrEmpty(parts.BlobContainerName)) return false;
        container = parts.BlobContainerName;
        folder = (parts.BlobName ?? "").Trim('/');

        // Clearing the container, blob, SAS and query leaves only the account part. E.g. account +
        // "/box/a/b?sv=…" gives container "box" and folder "a/b".
        parts.BlobContainerName = "";
        parts.BlobName = "";
        parts.Sas = null;
        parts.Query = "";
        account = parts.ToUri().AbsoluteUri.TrimEnd('/');
        return true;
    }

    /// <summary>The full container SAS URL, whether a token ("?sv=…" or "sv=…") or a whole SAS URL was pasted.</summary>
    public static string NormaliseSas(string tokenOrUrl, string containerUrl)
    {
        var text = tokenOrUrl.Trim();
        // Only an absolute http(s) URI counts as a whole SAS URL, and only its query is kept. Any
        // other text is taken as the token itself.
        var token = Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? uri.Query
            : text;
        // E.g. "sv=x&sig=y" and "?sv=x&sig=y" both give containerUrl + "?sv=x&sig=y", with no
        // double slash or double "?".
        return containerUrl.TrimEnd('/') + "?" + token.TrimStart('?');
    }
}
