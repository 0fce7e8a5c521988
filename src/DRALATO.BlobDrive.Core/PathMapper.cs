namespace DRALATO.BlobDrive.Core;

/// <summary>Between object keys in storage and paths under a drive's folder.</summary>
public static class PathMapper
{
    /// <summary>"" for the whole store; otherwise forward slashes, no leading slash and one trailing slash.</summary>
    public static string NormalisePrefix(string text)
    {
        // E.g. " \docs\work\ " becomes "docs/work/", while "/" or blank text becomes "", the whole
        // store.
        var folder = text.Trim().Replace('\\', '/').Trim('/');
        return folder.Length == 0 ? "" : folder + "/";
    }

    /// <summary>A key's path under the drive's folder, or null for a key outside the prefix (or the prefix itself).</summary>
    public static string? ToRelativePath(string prefix, string key)
    {
        // Keys are case-sensitive, so the match is ordinal. With prefix "docs/", key
        // "docs/a/b.txt" gives "a\b.txt" and folder key "docs/a/" gives "a".
        if (!key.StartsWith(prefix, StringComparison.Ordinal) || key.Length == prefix.Length) return null;
        return key[prefix.Length..].TrimEnd('/').Replace('/', '\\');
    }

    /// <summary>The key of a file under the drive's folder.</summary>
    public static string ToKey(string prefix, string relativePath) => prefix + relativePath.Replace('\\', '/');
}
