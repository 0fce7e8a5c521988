using System.IO;
using DRALATO.BlobDrive.Core;

namespace DRALATO.BlobDrive.Sync;

/// <summary>Tears a drive's leftovers down: local files, registration and the folder's sync mark.</summary>
internal static class DriveCleanup
{
    /// <summary>
    /// Remove a drive from the machine. The extension may already be gone, so everything is done
    /// with the cloud files API rather than the extension's own callbacks.
    /// </summary>
    public static void Detach(DriveConfig drive)
    {
        string root = drive.ResolveLocalPath();
        int removed = 0;
        int kept = 0;

        if (Directory.Exists(root))
        {
            // The default options skip hidden and system files; None includes them, so those
            // placeholders are also deleted or reverted.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };

            // Snapshot the list first, because files are deleted while iterating.
            foreach (string file in Directory.EnumerateFiles(root, "*", options).ToList())
            {
                try
                {
                    var state = CloudFile.GetState(file);
                    // No cloud state means not a placeholder; it is left untouched but counted as
                    // kept.
                    if (state == null) { kept++; continue; }

                    if (!CloudFile.IsHydrated(File.GetAttributes(file)) && state.InSync)
                    {
                        // cloud-only and matching Blob Storage → nothing of value is local
                        File.Delete(file);
                        removed++;
                    }
                    else
                    {
                        // has content or local edits — keep it as an ordinary file
                        CloudFile.TryRevert(file);
                        kept++;
                    }
                }
                catch (Exception ex)
                {
                    // A failing file is logged and counted in neither total; the loop carries on.
                    Log.Warn($"Detach {drive.Name}: {file}: {ex.Message}");
                }
            }

            // empty folder placeholders left behind
            foreach (string dir in Directory.EnumerateDirectories(root, "*", options).OrderByDescending(d => d.Length).ToList())
            {
                try
                {
                    // Longest paths first: a child is always longer than its parent, so nested
                    // empty folders go before their parent is checked.
                    if (!Directory.EnumerateFileSystemEntries(dir).Any())
                        Directory.Delete(dir);
                }
                catch { /* not empty or locked — normal */ }
            }
        }

        // registration last, so the files above were reachable through the provider while cleaning up
        try { SyncRootRegistrar.Unregister(drive); }
        catch (Exception ex) { Log.Warn($"Unregister {drive.Name}: {ex.Message}"); }

        Log.Info($"Detached {drive.Name}: removed {removed} cloud-only placeholder(s), kept {kept} local file(s)");
    }
}
