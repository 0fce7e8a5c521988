namespace DRALATO.BlobDrive.Core;

/// <summary>Where the program keeps its own files. Everything follows <see cref="Base"/>.</summary>
public static class AppPaths
{
    /// <summary>
    /// Settable, and the paths below are recomputed on every read, so a change moves the config,
    /// secrets, logs and drive state together.
    /// </summary>
    public static string Base { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRALATO BlobDrive");

    public static string ConfigFile => Path.Combine(Base, "config.json");
    public static string SecretsFile => Path.Combine(Base, "secrets.json");
    public static string LogDir => Path.Combine(Base, "logs");

    /// <summary>A drive's own working files, such as its sign-in record.</summary>
    public static string StateDir(string driveName) => Path.Combine(Base, "drives", driveName);
}
