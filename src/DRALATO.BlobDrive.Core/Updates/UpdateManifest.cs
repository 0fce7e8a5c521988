/*
 * Turns the update feed's JSON into a manifest, or returns null with a readable reason. It rejects
 * a version that won't parse, a missing installer object, a URL that isn't https on the downloads
 * host under /blobdrive/, and a hash that isn't 64 hex digits. Versions are cut to three parts on
 * both sides, so IsNewerThan compares like with like.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace DRALATO.BlobDrive.Core;

public sealed record UpdateManifest(Version Version, string InstallerUrl, string InstallerSha256, long InstallerSize, string? Notes)
{
    public const string LatestUrl = "https://downloads.example/blobdrive/latest.json";
    public const string DownloadsHost = "downloads.example";
    public const string InstallerFileName = "DRALATO-BlobDrive-Setup.exe";

    /// <summary>
    /// On success problem stays null. A non-object root or a non-string value makes TryGetProperty
    /// or GetString throw InvalidOperationException, which the filter below turns into a problem
    /// message.
    /// </summary>
    public static UpdateManifest? Parse(string json, out string? problem)
    {
        problem = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var v = root.TryGetProperty("version", out var vE) ? vE.GetString() : null;
            if (!Version.TryParse(v, out var version)) { problem = $"version '{v}' is not a version"; return null; }

            if (!root.TryGetProperty("installer", out var inst) || inst.ValueKind != JsonValueKind.Object)
            { problem = "there's no installer entry"; return null; }
            var url = inst.TryGetProperty("url", out var uE) ? uE.GetString() ?? "" : "";
            // Trimming and lowercasing before validation means padded or uppercase hex is accepted
            // and stored in one canonical form.
            var sha = (inst.TryGetProperty("sha256", out var sE) ? sE.GetString() ?? "" : "").Trim().ToLowerInvariant();
            // Absent or non-numeric size becomes 0; nothing checks it further here.
            long size = inst.TryGetProperty("size", out var szE) && szE.ValueKind == JsonValueKind.Number ? szE.GetInt64() : 0;
            if (!IsDownloadsUrl(url) || !IsSha256(sha))
            { problem = "the installer isn't on downloads.example over https, or has no valid SHA-256"; return null; }

            string? notes = root.TryGetProperty("notes", out var nE) && nE.ValueKind == JsonValueKind.String ? nE.GetString() : null;
            return new UpdateManifest(Normalise(version), url, sha, size, notes);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or System.Collections.Generic.KeyNotFoundException)
        { problem = $"it isn't valid JSON ({ex.Message})"; return null; }
    }

    /// <summary>The installer has to come from our downloads host, over https — or there's no point checking the hash.</summary>
    public static bool IsDownloadsUrl(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && u.Scheme == Uri.UriSchemeHttps
           && string.Equals(u.Host, DownloadsHost, StringComparison.OrdinalIgnoreCase)
           && u.AbsolutePath.StartsWith("/blobdrive/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uri.IsHexDigit accepts either case; Parse has already lowercased the hash.
    /// </summary>
    public static bool IsSha256(string s) => s is { Length: 64 } && s.All(Uri.IsHexDigit);

    /// <summary>.NET's Version has four parts; an installer's version is three — and the one in file properties has four.
    /// Compare like with like: build 0, revision dropped.</summary>
    public static Version Normalise(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    public bool IsNewerThan(Version current) => Version > Normalise(current);
}
