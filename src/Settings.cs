/*
 * Holds the user's launcher preferences and reads and writes them as indented JSON at a per-user
 * path. Load falls back to a fresh Settings when the file is missing, when deserializing yields
 * null, or on any exception. After loading, it repairs BaseUrl and Language so the rest of the
 * program sees normalized values. Save writes a .tmp sibling first and then swaps it into place,
 * logging failures instead of throwing.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VesperLauncher;

/// <summary>User settings persisted as settings.json under the user's application data folder.</summary>
public sealed class Settings
{
    public const string DefaultBaseUrl = "https://updates.vesper-launcher.example";

    public long LastManifestVersion { get; set; }

    /// <summary>
    /// Stays empty until a client folder is chosen; HasValidClient treats a blank value as invalid.
    /// </summary>
    public string ClientFolder { get; set; } = "";
    public bool Msxml4Registered { get; set; }

    /// <summary>"ru" or "en"; normalized to "ru" unless exactly "en".</summary>
    public string Language { get; set; } = "ru";

    /// <summary>Update endpoint; normalized back to the default unless http(s).</summary>
    public string BaseUrl { get; set; } = DefaultBaseUrl;
    public string GameHost { get; set; } = "";
    public bool MinimizeToTrayOnPlay { get; set; } = true;

    /// <summary>
    /// Computed from ClientFolder, so it is left out of settings.json.
    /// </summary>
    [JsonIgnore]
    public string SystemDir => Path.Combine(ClientFolder, "system");
    [JsonIgnore]
    public bool HasValidClient => !string.IsNullOrWhiteSpace(ClientFolder) && Directory.Exists(SystemDir);

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VesperLauncher", "settings.json");

    /// <summary>
    /// Accepts only absolute http or https URLs that have a host; null or relative input returns
    /// false.
    /// </summary>
    public static bool IsValidBaseUrl(string? s)
        => Uri.TryCreate(s, UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
           && !string.IsNullOrEmpty(u.Host);

    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static Settings Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            var s = File.Exists(path)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Opts) ?? new Settings()
                : new Settings();
            if (!IsValidBaseUrl(s.BaseUrl))
                s.BaseUrl = DefaultBaseUrl;
            // Strips trailing slashes so callers can append paths such as "/api/status" without
            // doubling the slash.
            s.BaseUrl = s.BaseUrl.TrimEnd('/');
            if (s.Language != "en") s.Language = "ru";
            // An explicit null for ClientFolder in the JSON would override the empty default, so
            // it is reset here.
            s.ClientFolder ??= "";
            return s;
        }
        catch (Exception e)
        {
            Log.Error("settings load failed, using defaults", e);
            return new Settings();
        }
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opts));
            // File.Replace needs an existing target, so the first save uses Move instead; either
            // way, settings.json itself is never written partially.
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
        catch (Exception e)
        {
            Log.Error("settings save failed", e);
        }
    }
}
