using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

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
        // Each segment is escaped on its own so '/' stays a separator. For example "a b/x.exe"
        // becomes ".../files/a%20b/x.exe".
        var url = baseUrl.TrimEnd('/') + "/files/"
                  + string.Join("/", rel.Path.Split('/').Select(Uri.EscapeDataString));
        Exception? last = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // This first deadline covers the connection, the headers and the wait for the
                // first chunk.
                cts.CancelAfter(TimeSpan.FromMinutes(5));
                using var resp = await http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cts.Token);
                resp.EnsureSuccessStatusCode();
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long written = 0;
                await using (var src = await resp.Content.ReadAsStreamAsync(cts.Token))
                await using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = await src.ReadAsync(buf, cts.Token)) > 0)
                    {
                        // Every received chunk resets the deadline to 60 s. A slow download that
                        // keeps moving survives; only a stall ends the attempt.
                        cts.CancelAfter(TimeSpan.FromSeconds(60));
                        written += n;
                        // This is checked before writing, so an oversized body stops at the
                        // announced size instead of filling the disk.
                        if (written > rel.SizeBytes) throw new InvalidDataException("file larger than announced size");
                        hash.AppendData(buf, 0, n);
                        await dst.WriteAsync(buf.AsMemory(0, n), cts.Token);
                        progress?.Report((written, rel.SizeBytes));
                    }
                }
                // A stream that ends early fails here. The size and the hash must both match
                // before the file becomes .new.
                if (written != rel.SizeBytes)
                    throw new InvalidDataException($"size mismatch ({written} != {rel.SizeBytes})");
                if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != rel.Sha256)
                    throw new InvalidDataException("SHA-256 mismatch");
                // File.Move without overwrite throws if the target exists, so any earlier .new is
                // removed first. Only a fully verified download ever reaches .new.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
                return;
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                last = e;
                Log.Warn($"self-update download attempt {attempt}/3 failed: {e.Message}");
                // The partial file is dropped so the next attempt starts from zero. A failed
                // delete is harmless because FileMode.Create truncates.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* ignore */ }
                if (attempt < 3) await Task.Delay(TimeSpan.FromSeconds(1.5), ct);
            }
        }
        throw new SelfUpdateException(last?.Message ?? "download failed");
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
