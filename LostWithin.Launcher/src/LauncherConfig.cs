/*
 * Holds the launcher's server URLs, install folder and user preferences, built in Load from
 * defaults, an optional launcher.json under DataDir and a per-user settings.json. Serialized
 * properties describe servers and downloads, while the JsonIgnore ones come only from
 * settings.json. Each Save method updates one value in memory, then reloads and rewrites
 * settings.json so other stored fields survive. ResolveServerAsync may later point all four URLs
 * at whichever domain answers a probe, but never when launcher.json was used.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using LostWithin.Shared;

namespace LostWithin.Launcher;

public sealed class LauncherConfig
{
    public const string DefaultDomain = "https://updates.example";
    public static readonly string? FallbackDomain;

    /// <summary>
    /// These defaults are built from DefaultDomain, and UseDomain rewrites all four with the same
    /// suffixes.
    /// </summary>
    public string GameBaseUrl { get; set; } = $"{DefaultDomain}/game/";
    public string LauncherUpdateUrl { get; set; } = $"{DefaultDomain}/launcher/";
    public string ActivationUrl { get; set; } = $"{DefaultDomain}/api/activate.php";
    public string BugReportUrl { get; set; } = $"{DefaultDomain}/bugs/report.php";
    public string InstallDir { get; set; } = Path.Combine(DataDir, "Game");
    public int ParallelDownloads { get; set; } = 3;
    public bool MinimizeOnLaunch { get; set; } = true;

    /// <summary>
    /// Never read from launcher.json, and only UseDomain changes it.
    /// </summary>
    [JsonIgnore]
    public string ActiveDomain { get; private set; } = DefaultDomain;

    /// <summary>
    /// Set only by Load after launcher.json deserializes, so ResolveServerAsync keeps URLs that
    /// file supplied.
    /// </summary>
    private bool _fromOverride;

    /// <summary>
    /// A non-empty LOSTWITHIN_DATA_DIR wins, while an empty or unset variable falls back to a Lost
    /// Within folder under local application data.
    /// </summary>
    public static string DataDir =>
        Environment.GetEnvironmentVariable("LOSTWITHIN_DATA_DIR") is { Length: > 0 } d
            ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lost Within");

    private static string UserSettingsPath => Path.Combine(DataDir, "settings.json");

    public async Task ResolveServerAsync(CancellationToken ct)
    {
        // Without a fallback there is nothing to choose, so the URLs stay as loaded.
        if (_fromOverride || FallbackDomain is null) return;
        if (await IsReachableAsync(DefaultDomain, ct)) { UseDomain(DefaultDomain); return; }
        if (await IsReachableAsync(FallbackDomain, ct)) { UseDomain(FallbackDomain); return; }
        // When neither probe succeeds, the default domain is used anyway.
        UseDomain(DefaultDomain);
    }

    private void UseDomain(string domain)
    {
        ActiveDomain = domain;
        GameBaseUrl = domain + "/game/";
        LauncherUpdateUrl = domain + "/launcher/";
        ActivationUrl = domain + "/api/activate.php";
        BugReportUrl = domain + "/bugs/report.php";
    }

    private static async Task<bool> IsReachableAsync(string domain, CancellationToken ct)
    {
        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(6) };
            using HttpResponseMessage response = await http.GetAsync(
                $"{domain}/launcher/releases.win.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}",
                HttpCompletionOption.ResponseHeadersRead, ct);
            return response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }

    public static LauncherConfig Load()
    {
        LauncherConfig config = new();
        string overridePath = Path.Combine(DataDir, "launcher.json");
        if (File.Exists(overridePath))
        {
            try
            {
                // A null result keeps the default instance, and a read or parse error leaves the
                // defaults with the override flag unset.
                config = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(overridePath), Json.Options) ?? config;
                config._fromOverride = true;
            }
            catch { /* keep defaults */ }
        }

        UserSettings user = LoadUser();
        if (!string.IsNullOrWhiteSpace(user.InstallDir)) config.InstallDir = user.InstallDir;
        config.Language = user.Language;
        config.AccessKeyHash = user.AccessKeyHash;
        config.LastRequireKey = user.LastRequireKey;
        // Negative stored limits clamp to zero, so -50 becomes 0, and the shared DownloadThrottle
        // gets the same value.
        config.DownloadLimitKBps = Math.Max(0, user.DownloadLimitKBps);
        DownloadThrottle.LimitKBps = config.DownloadLimitKBps;

        if (!config.GameBaseUrl.EndsWith('/')) config.GameBaseUrl += '/';
        return config;
    }

    [JsonIgnore] public string? Language { get; private set; }
    [JsonIgnore] public string? AccessKeyHash { get; private set; }
    [JsonIgnore] public bool LastRequireKey { get; private set; }
    [JsonIgnore] public int DownloadLimitKBps { get; private set; }

    public void SaveDownloadLimit(int kbps)
    {
        DownloadLimitKBps = Math.Max(0, kbps);
        DownloadThrottle.LimitKBps = DownloadLimitKBps;
        UserSettings user = LoadUser();
        user.DownloadLimitKBps = DownloadLimitKBps;
        SaveUser(user);
    }

    public void SaveAccess(string? keyHash)
    {
        AccessKeyHash = keyHash;
        UserSettings user = LoadUser();
        user.AccessKeyHash = keyHash;
        SaveUser(user);
    }

    public void SaveLastRequireKey(bool value)
    {
        // Skips the file write when the value has not changed.
        if (LastRequireKey == value) return;
        LastRequireKey = value;
        UserSettings user = LoadUser();
        user.LastRequireKey = value;
        SaveUser(user);
    }

    public void SaveInstallDir(string dir)
    {
        InstallDir = dir;
        UserSettings user = LoadUser();
        user.InstallDir = dir;
        SaveUser(user);
    }

    public void SaveLanguage(string? lang)
    {
        Language = lang;
        UserSettings user = LoadUser();
        user.Language = lang;
        SaveUser(user);
    }

    private static UserSettings LoadUser()
    {
        try
        {
            // A missing, unreadable or malformed file yields a fresh UserSettings with null
            // strings, false and zero.
            if (File.Exists(UserSettingsPath))
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(UserSettingsPath), Json.Options) ?? new UserSettings();
        }
        catch { /* defaults */ }
        return new UserSettings();
    }

    private static void SaveUser(UserSettings user)
    {
        // The data folder is created first so the first save succeeds on a clean machine.
        Directory.CreateDirectory(DataDir);
        File.WriteAllBytes(UserSettingsPath, Json.Serialize(user));
    }

    private sealed class UserSettings
    {
        public string? InstallDir { get; set; }
        public string? Language { get; set; }
        public string? AccessKeyHash { get; set; }
        public bool LastRequireKey { get; set; }
        public int DownloadLimitKBps { get; set; }
    }
}
