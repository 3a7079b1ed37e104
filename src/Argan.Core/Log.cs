namespace Argan.Core;

/// <summary>
/// Diagnostics for the headless sidecar. Log lines go to two places:
///   1. stderr, and
///   2. a file argan.log under the local application data folder (Argan\Logs).
/// The file is resolved lazily on the first write, and any I/O failure is swallowed: losing a log
/// line must never fail a recording.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    // Null when the log directory could not be created; then only stderr is written.
    private static readonly Lazy<string?> Path = new(ResolvePath);

    public static void Info(string message) => WriteLine("INFO", message);

    public static void Error(string message) => WriteLine("ERROR", message);

    private static string? ResolvePath()
    {
        try
        {
            var directory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Argan",
                "Logs");
            Directory.CreateDirectory(directory);
            return System.IO.Path.Combine(directory, "argan.log");
        }
        catch
        {
            return null;
        }
    }

    private static void WriteLine(string level, string message)
    {
        var line = $"[{level}] {message}";

        // Written before the file and outside the lock, so the line still reaches stderr when
        // there is no path or the append fails.
        Console.Error.WriteLine(line);

        var path = Path.Value;
        if (path is null)
        {
            return;
        }

        // Keeps concurrent appends from this process from interleaving; it does not coordinate
        // with other processes.
        lock (Gate)
        {
            try
            {
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch
            {
                // Disk full, permissions, a directory yanked away underneath us — none of these
                // are worth taking the recording down for.
            }
        }
    }
}
