using System;
using System.IO;

namespace RemoteViewer.Client.Services;

/// <summary>
/// Side-channel file log kept under the application data folder, so diagnostics stay
/// available on platforms where the normal logging channel is not visible.
/// </summary>
public static class AppLog
{
    /// <summary>
    /// Serialises writers in this process so the size check, truncation and append are not
    /// interleaved.
    /// </summary>
    private static readonly object Gate = new();
    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "RemoteViewer", "app.log");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                var p = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                // Rotate cheaply so a long session does not grow this without bound.
                if (File.Exists(p) && new FileInfo(p).Length > 512 * 1024)
                {
                    // Truncation drops the whole history; the new line then starts a fresh file
                    // under the 512 KiB cap.
                    File.WriteAllText(p, "");
                }
                // Timestamp is local time, so entries may jump when the device time zone changes.
                File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Never let diagnostics throw into the viewer.
        }
    }
}
