/*
 * Fetches server status and news from the update host and turns their JSON into ServerStatus and
 * NewsItem values. The Parse methods return null for malformed JSON or a wrong root shape, but
 * they tolerate missing or mistyped fields by substituting defaults. The Get methods append a
 * fixed path to the base URL and give each request an 8-second limit linked to the caller's token.
 * They return null on network failure or timeout, but rethrow when the caller itself cancelled.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace VesperLauncher;

public sealed record ServerStatus(bool Login, bool Game, int Online);
public sealed record NewsItem(string Date, string Title, string Text, string? Link = null);

/// <summary>Server status endpoint + <c>news.json</c> parsing. The HTTP
/// fetches are best-effort (null on any failure).</summary>
public static class StatusClient
{
    /// <summary>
    /// Caps how many items ParseNews returns after sorting them newest first.
    /// </summary>
    public const int MaxNews = 8;

    public static ServerStatus? ParseStatus(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return null;
            // Only a literal JSON true counts; a missing field, false, or a string or number value
            // all give false.
            bool B(string n) => r.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.True;
            // A missing or non-number "online" reads as 0, and negative counts are clamped to 0.
            var online = r.TryGetProperty("online", out var o) && o.ValueKind == JsonValueKind.Number
                && o.TryGetInt32(out var count) ? count : 0;
            return new ServerStatus(B("login"), B("game"), Math.Max(0, online));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>https-only, no userinfo, ≤500 chars; returns the normalized URL or null.</summary>
    public static string? ValidateLink(string? s)
    {
        // The 500-character limit applies to the untrimmed input.
        if (string.IsNullOrWhiteSpace(s) || s.Length > 500) return null;
        if (!Uri.TryCreate(s.Trim(), UriKind.Absolute, out var u)) return null;
        if (u.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(u.Host) || !string.IsNullOrEmpty(u.UserInfo))
            return null;
        // Returns the Uri's normalized form, which can differ from the input, for example by
        // escaping spaces or lowercasing the host.
        return u.AbsoluteUri;
    }

    /// <summary>
    /// A date with no offset is read as UTC; a null, empty or unparsable string gives null.
    /// </summary>
    private static DateTime? ParseDate(string? s)
        => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)
            ? d : null;

    public static List<NewsItem>? ParseNews(string json)
    {
        // Missing or non-string fields become empty strings, and longer values are cut to max
        // characters, so a 150-character title keeps its first 120.
        static string S(JsonElement m, string n, int max)
        {
            if (!m.TryGetProperty(n, out var p) || p.ValueKind != JsonValueKind.String) return "";
            var s = p.GetString() ?? "";
            return s.Length > max ? s[..max] : s;
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array)
                return null;
            var list = new List<NewsItem>();
            foreach (var el in items.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                list.Add(new NewsItem(S(el, "date", 32), S(el, "title", 120), S(el, "text", 2000),
                    ValidateLink(S(el, "link", 500))));
                // At most 100 object entries become items; later entries are ignored even when
                // their dates are newer.
                if (list.Count >= 100) break; // parse bound
            }
            // Items with unparsable dates sort as DateTime.MinValue and land last, and ties keep
            // array order because OrderByDescending is stable.
            return list.OrderByDescending(n => ParseDate(n.Date) ?? DateTime.MinValue).Take(MaxNews).ToList();
        }
        catch (JsonException) { return null; }
    }

    public static async Task<ServerStatus?> GetStatusAsync(HttpClient http, string baseUrl, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            using var resp = await http.GetAsync(baseUrl.TrimEnd('/') + "/api/status", cts.Token);
            if (!resp.IsSuccessStatusCode) return null;
            return ParseStatus(await resp.Content.ReadAsStringAsync(cts.Token));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
        {
            // Rethrows only when the caller's own token fired; a timeout from the linked 8-second
            // source alone returns null.
            if (ct.IsCancellationRequested) throw;
            Log.Warn("status request failed: " + e.Message);
            return null;
        }
    }

    public static async Task<List<NewsItem>?> GetNewsAsync(HttpClient http, string baseUrl, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            using var resp = await http.GetAsync(baseUrl.TrimEnd('/') + "/files/news.json", cts.Token);
            if (!resp.IsSuccessStatusCode) return null;
            return ParseNews(await resp.Content.ReadAsStringAsync(cts.Token));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
        {
            // Same cancellation rule as GetStatusAsync, but these failures are not logged.
            if (ct.IsCancellationRequested) throw;
            return null;
        }
    }
}
