using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace VesperLauncher;

/// <summary>One file of an update is starting: number Index (from 1) of Count.</summary>
public sealed record UpdateProgress(string Path, int Index, int Count);

public sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }
}

/// <summary>Fetches the client manifest and applies an update plan: verified downloads, one-time
/// backups, nothing written outside the client's system/ and SysTextures/ folders.</summary>
public sealed class Updater
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _root;
    private readonly string? _filesBase;

    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(2);
    public int Attempts { get; set; } = 3;

    public Updater(HttpClient http, string baseUrl, string root, string? filesBase)
    {
        _http = http;
        _baseUrl = baseUrl;
        _root = root;
        // The same rules as a manifest's files_base, so no caller can point downloads elsewhere.
        _filesBase = UpdateLogic.ParseFilesBase(filesBase);
    }

    /// <summary>{base}/files/manifest.json; null when the server has none (404).</summary>
    public async Task<Manifest?> FetchManifestAsync(CancellationToken ct)
    {
        using var resp = await _http.GetAsync(UpdateLogic.BuildFileUrl(_baseUrl, "manifest.json"), ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        return UpdateLogic.ParseManifest(await resp.Content.ReadAsStringAsync(ct), _root);
    }

    public async Task ApplyAsync(IReadOnlyList<PlanItem> items, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // A plan item can be made by hand, so every target is checked again before anything is written.
        var bad = items.FirstOrDefault(i => !UpdateLogic.IsInsideClient(_root, i.FullPath));
        if (bad != null) throw new UpdateException("refused path outside the client folder: " + bad.FullPath);
        ct.ThrowIfCancellationRequested();
        for (var i = 0; i < items.Count; i++)
        {
            var (file, full, _) = items[i];
            // A seed file that appeared since planning is the player's own: never overwritten.
            if (file.Seed && File.Exists(full)) continue;
            progress?.Report(new UpdateProgress(file.Path, i + 1, items.Count));
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // Only the first original is kept; later updates never overwrite that backup.
            var bak = full + UpdateLogic.BakSuffix;
            if (File.Exists(full) && !File.Exists(bak)) File.Copy(full, bak);
            await DownloadVerifiedAsync(_http, UpdateLogic.BuildFileUrl(_baseUrl, file.Path, _filesBase), full,
                full + UpdateLogic.TmpSuffix, file.Size, file.Sha256, Attempts, RetryDelay, null,
                m => new UpdateException($"{file.Path}: {m}"), ct);
        }
    }

    /// <summary>Downloads <paramref name="url"/> to <paramref name="tmp"/>, verifies size + SHA-256, then
    /// moves it to <paramref name="dest"/>. Up to <paramref name="attempts"/> tries <paramref name="delay"/>
    /// apart, then the exception <paramref name="fail"/> makes; 5-minute cap until the first chunk, then
    /// 60 s per chunk.</summary>
    internal static async Task DownloadVerifiedAsync(HttpClient http, string url, string dest, string tmp,
        long size, string sha256, int attempts, TimeSpan delay, Action<long>? progress,
        Func<string, Exception> fail, CancellationToken ct)
    {
        Exception? last = null;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // This first deadline covers the connection, the headers and the wait for the
                // first chunk.
                cts.CancelAfter(TimeSpan.FromMinutes(5));
                using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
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
                        if (written > size) throw new InvalidDataException("file larger than announced size");
                        hash.AppendData(buf, 0, n);
                        await dst.WriteAsync(buf.AsMemory(0, n), cts.Token);
                        progress?.Invoke(written);
                    }
                }
                // A stream that ends early fails here. The size and the hash must both match
                // before the file takes the destination name.
                if (written != size)
                    throw new InvalidDataException($"size mismatch ({written} != {size})");
                if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != sha256)
                    throw new InvalidDataException("SHA-256 mismatch");
                // File.Move without overwrite throws if the target exists, so it is removed first.
                // Only a fully verified download ever reaches the destination.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
                return;
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                last = e;
                Log.Warn($"download attempt {attempt}/{attempts} of {url} failed: {e.Message}");
                // The partial file is dropped so the next attempt starts from zero. A failed
                // delete is harmless because FileMode.Create truncates.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* ignore */ }
                if (attempt < attempts) await Task.Delay(delay, ct);
            }
        }
        throw fail(last?.Message ?? "download failed");
    }
}
