using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DRALATO.BlobDrive.Core;

namespace DRALATO.BlobDrive;

/// <summary>
/// Credentials at rest.
///
/// Anyone reading the config file could otherwise read the stored SAS URL or
/// S3 secret key, so secrets live in their own file, protected with the
/// Windows DPAPI at CurrentUser scope — decryptable only by this Windows user on
/// this machine.
/// </summary>
sealed class SecretStore
{
    private readonly string _file;
    private readonly Dictionary<string, string> _items;

    /// <summary>
    /// Protect and Unprotect must use the same entropy. Changing this value makes every stored
    /// secret undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DRALATO.BlobDrive.v1");

    public SecretStore(string file)
    {
        _file  = file;
        // A missing file, or one that holds JSON null, starts an empty store.
        _items = File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? []
            : [];
    }

    public string? Get(string drive, string name)
    {
        if (!_items.TryGetValue(Key(drive, name), out var blob)) return null;
        // This throws if the blob was protected by another user, on another machine, or with
        // different entropy. Nothing here catches it.
        var raw = ProtectedData.Unprotect(Convert.FromBase64String(blob), Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(raw);
    }

    public void Set(string drive, string name, string value)
    {
        var raw  = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        _items[Key(drive, name)] = Convert.ToBase64String(raw);
        // The first Set may run before the folder exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(_items, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void RemoveDrive(string drive)
    {
        // Including the ":" in the prefix keeps "Photos" from also matching "Photos2" keys.
        var keys = _items.Keys.Where(k => k.StartsWith(drive + ":", StringComparison.OrdinalIgnoreCase)).ToList();
        // The file is left untouched when there is nothing to remove.
        if (keys.Count == 0) return;
        foreach (var k in keys) _items.Remove(k);
        File.WriteAllText(_file, JsonSerializer.Serialize(_items, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Pull any plaintext credentials out of a loaded config and into the encrypted
    /// store, blanking them in the config. Returns true when something was moved.
    /// </summary>
    public bool CaptureFromConfig(AppConfig cfg)
    {
        bool moved = false;
        foreach (var d in cfg.Drives)
        {
            if (!string.IsNullOrWhiteSpace(d.Azure?.SasUrl))
            {
                // Set persists the secret immediately, but the blanked config only stays blank
                // once the caller saves it.
                Set(d.Name, "sas", d.Azure.SasUrl.Trim());
                d.Azure.SasUrl = null;
                moved = true;
            }
            if (!string.IsNullOrWhiteSpace(d.S3?.SecretAccessKey))
            {
                Set(d.Name, "s3secret", d.S3.SecretAccessKey.Trim());
                d.S3.SecretAccessKey = null;
                moved = true;
            }
        }
        return moved;
    }

    private static string Key(string drive, string name) => $"{drive}:{name}";
}
