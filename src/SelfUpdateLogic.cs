/*
 * Validates the launcher section of an update manifest into a LauncherRelease and decides whether
 * a remote version is newer than the running one. ParseLauncher returns null for malformed JSON or
 * for any field that fails its check, so null means there is no usable update. IsNewer compares
 * versions numerically through System.Version.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VesperLauncher;

public sealed record LauncherRelease(string Version, string Path, long SizeBytes, string Sha256);

/// <summary>Pure self-update helpers: manifest parsing + version comparison.</summary>
public static class SelfUpdateLogic
{
    /// <summary>
    /// Exactly 64 hex digits, the length of a hex SHA-256 digest; either case passes, and
    /// ParseLauncher lowercases the match.
    /// </summary>
    internal static readonly Regex HexRe = new("^[0-9a-fA-F]{64}$", RegexOptions.Compiled);
    /// <summary>
    /// Two to four dot-separated parts of up to four digits each, so "1.2.3" passes but a bare "7"
    /// or "1.2.3.4.5" fails.
    /// </summary>
    private static readonly Regex VersionRe = new(@"^\d{1,4}(\.\d{1,4}){1,3}$", RegexOptions.Compiled);

    public static LauncherRelease? ParseLauncher(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty("launcher", out var l) || l.ValueKind != JsonValueKind.Object)
                return null;

            string? S(string name) => l.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;

            var version = S("version");
            var file = S("file");
            var sha = S("sha256");
            if (version == null || !VersionRe.IsMatch(version)) return null;
            // The file name is appended to the CDN URL — reject traversal and backslashes.
            if (file == null || file.Length == 0 || file.Length > 200 || file.Contains("..")
                || file.Contains('\\')) return null;
            if (sha == null || !HexRe.IsMatch(sha)) return null;
            // Fractional numbers fail TryGetInt64, and zero or negative sizes are rejected.
            if (!l.TryGetProperty("size_bytes", out var sz) || sz.ValueKind != JsonValueKind.Number || !sz.TryGetInt64(out var size)
                || size <= 0 || size > 1_000_000_000) return null; // 1 GB ceiling — a launcher exe
            return new LauncherRelease(version, file, size, sha.ToLowerInvariant());
        }
        catch (JsonException) { return null; }
    }

    public static bool IsNewer(string remote, string current)
    {
        // Version.TryParse needs at least two components: pad a bare major number.
        static string Pad(string v) => v.Contains('.') ? v : v + ".0";
        // Compares each component as a number, so IsNewer("1.10", "1.9") is true; if either string
        // fails to parse, the result is false.
        return Version.TryParse(Pad(remote), out var a)
               && Version.TryParse(Pad(current), out var b)
               && a > b;
    }
}
