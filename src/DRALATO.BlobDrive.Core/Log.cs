namespace DRALATO.BlobDrive.Core;

/// <summary>A day's log file in <see cref="AppPaths.LogDir"/>. Logging must never be the thing that fails.</summary>
public static class Log
{
    /// <summary>
    /// Writes come from the UI thread, the engines and the thread pool, and all of them append to
    /// one file.
    /// </summary>
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO ", message);
    public static void Warn(string message) => Write("WARN ", message);
    public static void Error(string message, Exception ex) => Write("ERROR", $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        try
        {
            // One timestamp names the file and stamps the line, so an entry written across
            // midnight still lands in the file for the day it was stamped.
            var now = DateTime.Now;
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.LogDir);
                File.AppendAllText(Path.Combine(AppPaths.LogDir, $"blobdrive-{now:yyyy-MM-dd}.log"),
                    $"{now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch { /* a full disk or a locked file mustn't take the caller down */ }
    }
}
