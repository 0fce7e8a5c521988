/*
 * Adds or removes a per-user Run registry value so Windows launches this executable with
 * --background at sign-in; any failure is logged as a warning, not thrown.
 */
using Microsoft.Win32;
using DRALATO.BlobDrive.Core;

namespace DRALATO.BlobDrive;

/// <summary>
/// Per-user "start with Windows" via HKCU\...\Run — no admin rights needed.
/// </summary>
static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "DRALATO BlobDrive";

    public static void Apply(bool enabled)
    {
        try
        {
            // CreateSubKey opens the Run key, creating it if it doesn't exist.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            if (enabled)
                key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --background");
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            Log.Warn($"Couldn't update start-with-Windows: {ex.Message}");
        }
    }
}
