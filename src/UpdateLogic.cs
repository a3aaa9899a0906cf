using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VesperLauncher;

/// <summary>Pure update helpers: manifest parsing, path checks, download URLs and the update plan.</summary>
public static class UpdateLogic
{
    /// <summary>A download is written here first and becomes the target only once verified.</summary>
    public const string TmpSuffix = ".part";
    /// <summary>The one-time backup of a file the launcher replaced.</summary>
    public const string BakSuffix = ".bak";

    /// <summary>The only client folders an update may write to; the manifest's case of them is kept.</summary>
    private static readonly string[] TopFolders = ["system", "SysTextures"];
    private static readonly char[] BadChars = ['\\', ':', '*', '?', '"', '<', '>', '|'];
    // Windows device names are reserved with any extension ("con.dat" too).
    private static readonly Regex DeviceRe = new(@"^(con|prn|aux|nul|com\d|lpt\d)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // The launcher's own temp and backup names, and numbered backups: a manifest must not overwrite those.
    private static readonly Regex BackupExtRe = new(@"^\.(bak\d*|part)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly HashSet<string> ScriptExts = new(StringComparer.OrdinalIgnoreCase)
        { ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta" };

    /// <summary>
    /// Resolves a manifest path ("system/a.dat") under the client root. False for anything that is not a
    /// plain file name under system/ or SysTextures/. The key is the path in upper case, for finding
    /// case-insensitive duplicates.
    /// </summary>
    public static bool TryResolvePath(string root, string path, out string fullPath, out string key)
    {
        fullPath = key = "";
        if (string.IsNullOrEmpty(path) || path.IndexOfAny(BadChars) >= 0 || path.Any(char.IsControl)) return false;
        var segs = path.Split('/');
        if (segs.Length < 2 || !TopFolders.Contains(segs[0], StringComparer.OrdinalIgnoreCase)) return false;
        // Windows drops trailing dots and spaces, so "b.dat." would land on another name than the one checked.
        if (segs.Any(s => s is "" or "." or ".." || s.EndsWith('.') || s.EndsWith(' ') || DeviceRe.IsMatch(s.Split('.')[0])))
            return false;
        var ext = Path.GetExtension(segs[^1]);
        if (ext.Length < 2 || ScriptExts.Contains(ext) || BackupExtRe.IsMatch(ext)) return false;
        fullPath = Path.Combine([root, .. segs]);
        key = path.ToUpperInvariant();
        return IsInsideClient(root, fullPath);
    }

    /// <summary>True when the path lies inside the client's system/ or SysTextures/ folder.</summary>
    public static bool IsInsideClient(string root, string fullPath)
    {
        var full = Path.GetFullPath(fullPath);
        return TopFolders.Any(t => full.StartsWith(Path.GetFullPath(Path.Combine(root, t)) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Checks a files_base: https only, a real host, no userinfo, query, fragment, backslash or "..".
    /// Null stays null (files then come from {base}/files/); a trailing slash is trimmed.
    /// </summary>
    public static string? ParseFilesBase(string? s)
    {
        if (s == null) return null;
        // The raw text is checked too: Uri would quietly turn '\' into '/' and resolve "..".
        if (s.Contains('\\') || s.Contains("..") || !Uri.TryCreate(s, UriKind.Absolute, out var u)
            || u.Scheme != Uri.UriSchemeHttps || u.HostNameType is not (UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6)
            || u.UserInfo != "" || u.Query != "" || u.Fragment != "")
            throw new ManifestException("bad files_base: " + s);
        return u.AbsoluteUri.TrimEnd('/');
    }

    /// <summary>Parses manifest.json; one bad entry rejects the whole manifest.</summary>
    public static Manifest ParseManifest(string json, string root)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) throw new ManifestException("not a JSON object");
            if (!r.TryGetProperty("version", out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out var version))
                throw new ManifestException("missing version");
            if (!r.TryGetProperty("files", out var arr) || arr.ValueKind != JsonValueKind.Array)
                throw new ManifestException("missing files");
            var files = new List<ManifestFile>();
            var keys = new HashSet<string>();
            foreach (var f in arr.EnumerateArray())
            {
                if (f.ValueKind != JsonValueKind.Object) throw new ManifestException("file entry is not an object");
                var path = f.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "";
                if (!TryResolvePath(root, path, out _, out var key)) throw new ManifestException($"unsafe path '{path}'");
                if (!keys.Add(key)) throw new ManifestException($"duplicate path '{path}'");
                if (!f.TryGetProperty("size", out var sz) || sz.ValueKind != JsonValueKind.Number
                    || !sz.TryGetInt64(out var size) || size < 0)
                    throw new ManifestException($"bad size for '{path}'");
                var sha = f.TryGetProperty("sha256", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString()! : "";
                if (!SelfUpdateLogic.HexRe.IsMatch(sha)) throw new ManifestException($"bad sha256 for '{path}'");
                // seed is optional, but when present only a JSON boolean is accepted.
                var seed = false;
                if (f.TryGetProperty("seed", out var sd))
                    seed = sd.ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => throw new ManifestException($"bad seed for '{path}'")
                    };
                files.Add(new ManifestFile(path, size, sha.ToLowerInvariant(), seed));
            }
            string? gameHost = null;
            if (r.TryGetProperty("game_host", out var gh) && gh.ValueKind != JsonValueKind.Null)
            {
                gameHost = gh.ValueKind == JsonValueKind.String ? gh.GetString() : null;
                if (Uri.CheckHostName(gameHost) is not (UriHostNameType.Dns or UriHostNameType.IPv4))
                    throw new ManifestException("bad game_host");
            }
            string? filesBase = null;
            if (r.TryGetProperty("files_base", out var fb) && fb.ValueKind != JsonValueKind.Null)
                filesBase = ParseFilesBase(fb.ValueKind == JsonValueKind.String ? fb.GetString() : "");
            return new Manifest(version, gameHost, files, filesBase);
        }
        catch (JsonException e) { throw new ManifestException("not JSON: " + e.Message); }
    }

    /// <summary>
    /// The download URL of a manifest path: under files_base when the manifest names one, else under
    /// {baseUrl}/files/. Each segment is escaped on its own so '/' stays a separator.
    /// </summary>
    public static string BuildFileUrl(string baseUrl, string path, string? filesBase = null)
        => (filesBase != null ? filesBase.TrimEnd('/') + "/" : baseUrl.TrimEnd('/') + "/files/")
           + string.Join("/", path.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// The files to download, in manifest order, each with its reason: "missing", "size" or (withHash)
    /// "hash". Up to <paramref name="parallel"/> files are checked at once.
    /// </summary>
    public static async Task<List<PlanItem>> PlanAsync(Manifest m, string root, bool withHash, int parallel, CancellationToken ct)
    {
        var fulls = m.Files.Select(f => TryResolvePath(root, f.Path, out var full, out _)
            ? full : throw new ManifestException($"unsafe path '{f.Path}'")).ToList();
        var reasons = new string?[m.Files.Count];
        await Parallel.ForEachAsync(Enumerable.Range(0, m.Files.Count),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallel), CancellationToken = ct },
            async (i, c) => reasons[i] = await ReasonAsync(m.Files[i], fulls[i], withHash, c));
        return Enumerable.Range(0, m.Files.Count).Where(i => reasons[i] != null)
            .Select(i => new PlanItem(m.Files[i], fulls[i], reasons[i]!)).ToList();
    }

    private static async Task<string?> ReasonAsync(ManifestFile f, string full, bool withHash, CancellationToken ct)
    {
        var info = new FileInfo(full);
        if (!info.Exists) return "missing";
        // A seed file is only a starting point: once it exists it holds the player's own settings.
        if (f.Seed) return null;
        if (info.Length != f.Size) return "size";
        if (!withHash) return null;
        await using var s = info.OpenRead();
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(s, ct)) == f.Sha256 ? null : "hash";
    }
}
