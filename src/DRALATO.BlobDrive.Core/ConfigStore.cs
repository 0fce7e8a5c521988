using System.Text.Json;

namespace DRALATO.BlobDrive.Core;

/// <summary>Reads, checks and writes config.json.</summary>
public static class ConfigStore
{
    /// <summary>
    /// Reading ignores case, so hand-edited files may use any casing; writing always uses
    /// camelCase.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>Reads the file, or writes a new default one when there is none. A file that can't be read throws.</summary>
    public static AppConfig LoadOrCreate(string path, out bool created)
    {
        // created is true only when no file existed. The default is saved at once, so the next
        // start reads it back.
        created = !File.Exists(path);
        if (created)
        {
            var fresh = new AppConfig();
            Save(path, fresh);
            return fresh;
        }
        // A file holding the JSON literal null deserialises to null and is reported as empty.
        // Malformed JSON throws from the deserializer.
        return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), Json)
               ?? throw new InvalidDataException("The settings file is empty.");
    }

    /// <summary>Writes a temporary file and moves it over the old one, so a crash can't leave half a file.</summary>
    public static void Save(string path, AppConfig config)
    {
        // GetFullPath comes first because a bare file name has no directory part, and creating ""
        // would throw.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(config, Json));
        // The .tmp file sits beside the target, so the move stays on one volume and replaces the
        // old file in one step.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Throws <see cref="InvalidOperationException"/> when the program couldn't run the config as it is.</summary>
    public static void Validate(AppConfig config)
    {
        // "Work" and "work" count as the same drive.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in config.Drives)
        {
            if (string.IsNullOrWhiteSpace(d.Name)) throw new InvalidOperationException("Every drive needs a name.");
            // secrets and folders are keyed by name
            if (!seen.Add(d.Name)) throw new InvalidOperationException($"There's more than one drive called '{d.Name}'.");

            // Provider is matched trimmed and ignoring case, with "azure" and "r2" accepted as
            // aliases.
            switch (d.Provider.Trim().ToLowerInvariant())
            {
                case "azureblob" or "azure":
                    if (d.Azure is null) throw new InvalidOperationException($"Drive '{d.Name}' needs an 'azure' section.");
                    break;
                case "s3" or "r2":
                    if (d.S3 is null) throw new InvalidOperationException($"Drive '{d.Name}' needs an 's3' section.");
                    break;
                default:
                    throw new InvalidOperationException($"Drive '{d.Name}': unknown provider '{d.Provider}'. Use AzureBlob or S3.");
            }
        }
    }
}
