namespace RemoteViewer.Client.Services;

/// <summary>
/// Session diagnostics written to rv-session-diag.log in the user's profile folder.
/// Capped at 2 MiB with one rotated generation so a flapping session cannot grow unbounded.
/// </summary>
internal static class SessionDiag
{
    /// <summary>Diagnostic log in the user's profile folder.</summary>
    public static string Path { get; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "rv-session-diag.log");

    private static readonly object Lock = new();
    private const long MaxBytes = 2 * 1024 * 1024;

    /// <summary>Appends one timestamped line; rotates the file (kept as .1) when it exceeds the cap. Never throws - diagnostics must not break the session they observe.</summary>
    public static void Write(string line)
    {
        try
        {
            // The lock serialises the rotation and the append across threads in this process only;
            // other processes writing the same file are not coordinated.
            lock (Lock)
            {
                var info = new System.IO.FileInfo(Path);
                // The size is checked before the append, so the file can exceed the cap by one
                // line before it rotates.
                if (info.Exists && info.Length > MaxBytes)
                {
                    var previous = Path + ".1";
                    try
                    {
                        // Only one old generation is kept; the previous .1 is deleted before the
                        // move, because File.Move fails if the target exists.
                        if (System.IO.File.Exists(previous)) System.IO.File.Delete(previous);
                        System.IO.File.Move(Path, previous);
                    }
                    catch
                    {
                        // best effort; an undeletable file just grows on
                    }
                }

                System.IO.File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}",
                    System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // diagnostics must never break the session they observe
        }
    }

    /// <summary>Writes the session header: role, client version, machine, gateway and peer.</summary>
    public static void Session(string role, string gateway, string? peer)
    {
        // The blank line separates sessions in the shared log; each Write takes the lock on its
        // own, so other writers' lines may fall between header lines.
        Write("");
        Write($"=== {role} session start ===");
        Write($"  client   {typeof(SessionDiag).Assembly.GetName().Version}");
        Write($"  os       {Environment.OSVersion} ({(Environment.Is64BitProcess ? "x64" : "x86")}, {Environment.ProcessorCount} cpu)");
        Write($"  gateway  {gateway}");
        if (!string.IsNullOrEmpty(peer))
        {
            Write($"  peer     {peer}");
        }
    }
}
