/*
 * Checks a published manifest for a newer build and installs it. GetLatestAsync reads latest.json
 * past any caches and turns it into an UpdateManifest, or null when the read fails or the manifest
 * is refused. DownloadAndStartAsync streams that manifest's installer into a temp folder while a
 * splash screen shows progress. It then checks the file's SHA-256 against the manifest and starts
 * a hidden, delayed silent install. Both methods share one static HttpClient.
 * UpdatesManagedByOrganisation only reports a machine policy value; it does not block these
 * methods itself.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Win32;
using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Helpers;
using DRALATO.BlobDrive.Views;

namespace DRALATO.BlobDrive.Services;

/// <summary>
/// Silent updates: one HTTPS read of latest.json, version compare, download, SHA-256 check, then start
/// a detached silent install.
/// </summary>
internal sealed class UpdateService
{
    private const string DownloadsHost = "downloads.northwindlabs.example";
    private const string LatestUrl = "https://downloads.northwindlabs.example/blobdrive/latest.json";
    public const string PolicyKey = @"SOFTWARE\Policies\Northwind Labs\BlobDrive";

    /// <summary>
    /// A single client is reused for the life of the process, so the manifest read and the
    /// installer download share its connection pool and its ten-minute timeout.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DRALATO-BlobDrive/" + Links.VersionText);
        return client;
    }

    /// <summary>
    /// The running version goes through the same Normalise as manifest versions, so both are
    /// compared in the same form; a missing assembly version counts as 0.0.0.
    /// </summary>
    public static Version CurrentVersion => UpdateManifest.Normalise(Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0));

    /// <summary>HKLM ManagedUpdates = 1 means IT wants to push updates through its own tooling, so don't.</summary>
    public static bool UpdatesManagedByOrganisation
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(PolicyKey);
                // Only a DWORD value of exactly 1 counts. A missing key, a string "1" or any
                // exception while reading all give false.
                return key?.GetValue("ManagedUpdates") is int managed && managed == 1;
            }
            catch { return false; }
        }
    }

    public async Task<UpdateManifest?> GetLatestAsync(CancellationToken ct = default)
    {
        try
        {
            // A unique query string, so a cached copy can't say the app is up to date.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{LatestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            using var response = await Http.SendAsync(request, ct);
            // A non-success status is only logged; the caller gets null, the same as when nothing
            // newer exists.
            if (!response.IsSuccessStatusCode)
            {
                Log.Info($"{LatestUrl} returned {(int)response.StatusCode}");
                return null;
            }

            var manifest = UpdateManifest.Parse(await response.Content.ReadAsStringAsync(ct), out var reason);
            if (manifest == null) Log.Info("latest.json refused: " + reason);
            else Log.Info($"Latest version on {DownloadsHost}: {manifest.Version} (running {CurrentVersion})");

            return manifest;
        }
        // A network failure or timeout just means no update is offered.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Info($"Couldn't read {LatestUrl}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Downloads, verifies and launches the installer.</summary>
    public async Task<bool> DownloadAndStartAsync(UpdateManifest manifest, CancellationToken ct = default)
    {
        var version = manifest.Version.ToString(3);

        // The splash appears before any work starts. It is closed only on the failure path, and on
        // success it is left up while the installer is launched.
        var splash = new SplashScreen();
        splash.ShowUpdate(Links.VersionText, version);
        splash.Show();

        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "DRALATO-BlobDrive-update");
            Directory.CreateDirectory(folder);
            // Installers left by earlier attempts are removed. A file that can't be deleted, for
            // example one still in use, is skipped.
            foreach (var old in Directory.EnumerateFiles(folder, "*.exe"))
            {
                try { File.Delete(old); } catch { }
            }
            var setup = Path.Combine(folder, $"DRALATO-BlobDrive-Setup-{version}.exe");

            splash.UpdateStatus($"Downloading version {version}…");
            using (var response = await Http.GetAsync(manifest.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                // The size comes from Content-Length first, then from a positive manifest size,
                // otherwise null, which shows indeterminate progress. For example, 13,107,200 of
                // 52,428,800 bytes shows 25.0.
                var total = response.Content.Headers.ContentLength ?? (manifest.InstallerSize > 0 ? manifest.InstallerSize : (long?)null);

                await using var source = await response.Content.ReadAsStreamAsync(ct);
                // The target file is disposed when this using block ends, so every byte is flushed
                // before the file is opened again for hashing.
                await using var target = File.Create(setup);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    splash.SetProgress(total is > 0 ? done * 100.0 / total.Value : null);
                }
            }

            splash.UpdateStatus("Checking the download…");
            splash.SetProgress(null);
            string actual;
            await using (var stream = File.OpenRead(setup))
            {
                actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
            }
            // This comparison is ordinal and case-sensitive, so it matches only a manifest hash
            // written in the same lowercase hex form.
            if (actual != manifest.InstallerSha256)
            {
                try { File.Delete(setup); } catch { }
                // Throwing here lands in the catch below, which shows this message; the mismatched
                // file has already been deleted.
                throw new InvalidOperationException("The download doesn't match its published SHA-256, so it wasn't installed.");
            }

            splash.UpdateStatus("Installing…");
            Log.Info($"Starting the {version} installer");

            // Hidden, after a short pause so this process can exit before the installer replaces its files.
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                Arguments = $"/c ping -n 4 127.0.0.1 >nul & \"{setup}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /UPDATE=1",
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // True means only that the delayed command was started, not that the install
            // succeeded.
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or TaskCanceledException or UnauthorizedAccessException)
        {
            Log.Error("Update failed", ex);
            splash.Close();
            System.Windows.MessageBox.Show(
                $"The update to {version} didn't install:\n\n{ex.Message}\n\nNothing has changed. You can try again from Tools, Check for updates, or download it from {DownloadsHost}.",
                "Update", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return false;
        }
    }
}
