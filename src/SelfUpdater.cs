using System.Diagnostics;
using System.IO;

namespace VesperLauncher;

public sealed class SelfUpdateException : Exception
{
    public SelfUpdateException(string message) : base(message) { }
}

/// <summary>Downloads the new launcher build and hands off the in-place swap
/// to a tiny batch script (.NET single-file builds can't overwrite their own
/// running .exe).</summary>
public static class SelfUpdater
{
    /// <summary>Downloads to <c>exePath + ".new"</c>, verifying size + SHA-256.
    /// Retried up to 3 times; 5-minute cap until the first chunk, then 60 s per chunk.</summary>
    public static async Task DownloadAsync(
        System.Net.Http.HttpClient http, string baseUrl, LauncherRelease rel,
        string exePath, IProgress<(long got, long total)>? progress, CancellationToken ct)
    {
        var dest = exePath + ".new";
        var tmp = dest + ".part";
        // For example "a b/x.exe" becomes ".../files/a%20b/x.exe".
        var url = UpdateLogic.BuildFileUrl(baseUrl, rel.Path);
        // Only a fully verified download ever reaches .new; any earlier .new is replaced.
        await Updater.DownloadVerifiedAsync(http, url, dest, tmp, rel.SizeBytes, rel.Sha256, 3,
            TimeSpan.FromSeconds(1.5), got => progress?.Report((got, rel.SizeBytes)),
            m => new SelfUpdateException(m), ct);
    }

    /// <summary>Spawns a batch helper that waits for this process to exit,
    /// swaps the running exe for <c>.new</c> (moving the old one
    /// to <c>.old</c>), launches the new build and
    /// removes itself. The caller must exit right after this returns.</summary>
    public static void ApplyAndRestart(string exePath)
    {
        var newPath = exePath + ".new";
        if (!File.Exists(newPath)) throw new SelfUpdateException("no downloaded update to apply");
        var oldPath = exePath + ".old";
        // The script polls for this exact PID, so it only swaps after this process has gone.
        var pid = Environment.ProcessId;
        var script = Path.Combine(Path.GetTempPath(), $"vesper-update-{Guid.NewGuid():N}.bat");
        // cmd expands %NAME% inside a batch file, so a literal % in a path must be written as %%.
        static string Bat(string p) => p.Replace("%", "%%");
        // Wait until the process table reports the process gone —
        // the parent must release its file locks before the move. 10×1s swap
        // retry covers any remaining handle delay.
        var content = $"""
@echo off
set "exe={Bat(exePath)}"
set "oldbak={Bat(oldPath)}"
set "newexe={Bat(newPath)}"
:waitexit
tasklist /FI "PID eq {pid}" 2>nul | find "{pid}" >nul
if not errorlevel 1 (
  ping -n 2 127.0.0.1 >nul
  goto waitexit
)
set tries=0
:swap
set /a tries+=1
del /f /q "%oldbak%" >nul 2>nul
move /y "%exe%" "%oldbak%" >nul 2>nul
if exist "%exe%" if %tries% lss 10 (ping -n 2 127.0.0.1 >nul & goto swap)
move /y "%newexe%" "%exe%" >nul 2>nul
start "" "%exe%"
ping -n 2 127.0.0.1 >nul
del /f /q "%oldbak%" >nul 2>nul
del "%~f0"
""";
        // The script deletes itself as its last step.
        File.WriteAllText(script, content);
        Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
        Log.Info($"self-update: handing off to {script}, waiting for PID {pid} to exit");
    }
}
