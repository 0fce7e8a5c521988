/*
 * Holds the product's fixed web addresses and display text, builds the version string people see,
 * and opens addresses or folders through the Windows shell. Other code reads the constants
 * directly. Open and OpenFolder catch every exception and report it instead of letting it escape:
 * Open logs it and shows the address in a message box, while OpenFolder only logs it.
 */
using System.Diagnostics;
using DRALATO.BlobDrive.Core;

namespace DRALATO.BlobDrive.Helpers;

/// <summary>Product URLs and helpers for opening them.</summary>
public static class Links
{
    public const string Website = "https://www.northwindlabs.example";
    public const string Docs = "https://docs.northwindlabs.example/blobdrive/";
    public const string WhatsNew = "https://docs.northwindlabs.example/blobdrive/whats-new/";
    public const string Downloads = "https://downloads.northwindlabs.example/blobdrive/";
    public const string Demo = "https://demos.northwindlabs.example/blobdrive/";
    public const string Contact = "https://www.northwindlabs.example/contact/";

    public const string ProductName = "DRALATO BlobDrive";
    public const string Tagline = "Files On-Demand for Azure Blob, Cloudflare R2 and S3";

    // Taken from the assembly version, so the installer and the exe can't disagree.
    public static string VersionText
    {
        get
        {
            // Version has four parts and Build is -1 when it was never set, so the Math.Max clamps
            // it: a 1.2 assembly version gives "1.2.0", a missing version gives "0.0.0", and
            // Revision is always dropped.
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
        }
    }

    public const string ReleaseLabel = "beta";

    /// <summary>What a person actually sees: "0.1.526 beta" while it's a beta, plain "0.1.526" once it isn't.</summary>
    public static string VersionDisplay => string.IsNullOrEmpty(ReleaseLabel) ? VersionText : VersionText + " " + ReleaseLabel;

    public static void Open(string url)
    {
        try
        {
            // With UseShellExecute the shell hands the address to the registered default handler
            // instead of trying to start it as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not open {url}: {ex.Message}");
            // The message box shows the address, so the person can still copy it when no browser
            // could be started.
            System.Windows.MessageBox.Show($"Couldn't open your browser. The address is:\n\n{url}", ProductName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }

    public static void OpenFolder(string path)
    {
        try
        {
            // Creating the folder first means Explorer opens it even before anything has been
            // written there; the call does nothing if the folder already exists.
            Directory.CreateDirectory(path);
            // The path is quoted so a folder name with spaces reaches Explorer as a single
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn($"Couldn't open {path}: {ex.Message}");
        }
    }
}
