using System.IO;

namespace VesperLauncher;

/// <summary>
/// Diagnostic log: timestamped lines appended to launcher.log in <see cref="Directory"/>. Logging is
/// best effort and never throws to its caller.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>By default a logs folder beside settings.json; SelfTest points it into its temp folder.</summary>
    public static string Directory { get; set; } =
        Path.Combine(Path.GetDirectoryName(Settings.DefaultPath)!, "logs");

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception e) => Write("ERROR", message + ": " + e);

    private static void Write(string level, string message)
    {
        try
        {
            // Downloads and planning run on several threads; the lock keeps their lines whole.
            lock (Gate)
            {
                // The folder is made on first write, so a run that logs nothing leaves nothing behind.
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(Path.Combine(Directory, "launcher.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Nowhere to report a failed log write: the line is dropped.
        }
    }
}
