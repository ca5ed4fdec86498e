/*
 * Posts bug reports, and fetches this machine's own reports, to the configured bug-report URL,
 * identifying the machine by the hash from AccessControl. SubmitAsync maps the server's JSON error
 * codes onto BugSubmitResult, and any failure other than a caller cancel becomes Unreachable. A
 * local JSON file maps each report id to the Updated time last seen; CountUnseen compares against
 * it and MarkSeen writes it. LoadImage and ToJpeg prepare an attached image: the source file's
 * size is checked before reading, then it is re-encoded down a fixed ladder of sizes and qualities
 * until it fits the byte cap.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using LostWithin.Shared;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LostWithin.Launcher;

public static class BugReportClient
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };

    public static string LauncherVersion
    {
        get
        {
            // The launcher reports what it is, not the game it's attached to.
            Version? v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            return v is null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public static async Task<(BugSubmitResult Result, string? Id)> SubmitAsync(
        LauncherConfig cfg, string kind, string category, string where, string title, string text,
        string gameVersion, byte[]? jpeg, CrashInfo? crash, CancellationToken ct)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(cfg.BugReportUrl, new
            {
                action = "submit", kind, machine = AccessControl.MachineId, keyHash = cfg.AccessKeyHash,
                category, where, title, text,
                launcherVersion = LauncherVersion, gameVersion,
                os = Environment.OSVersion.VersionString, lang = Loc.I.Lang,
                image = jpeg is null ? null : Convert.ToBase64String(jpeg),
                log = crash?.LogText, logName = crash?.LogName, crash = crash is not null,
            }, ct);
            // The body is read even on a failure status, so an error code sent with a non-2xx
            // response still maps below; an unparsable body leaves r null.
            Response? r = null;
            try { r = await resp.Content.ReadFromJsonAsync<Response>(ct); } catch { }
            if (r?.ok == true) return (BugSubmitResult.Ok, r.id);
            BugSubmitResult err = r?.error switch
            {
                "no_access" => BugSubmitResult.NoAccess, "rate_limit" => BugSubmitResult.RateLimit,
                "too_large" => BugSubmitResult.TooLarge, "bad_image" => BugSubmitResult.BadImage,
                "full" => BugSubmitResult.Full, "bad_request" => BugSubmitResult.Invalid,
                _ => resp.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge
                        ? BugSubmitResult.TooLarge : BugSubmitResult.Unreachable,
            };
            return (err, null);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return (BugSubmitResult.Unreachable, null); }
    }

    /// <summary>This machine's own reports, for the launcher's "my reports" view.</summary>
    public static async Task<List<MyBugReport>?> MineAsync(LauncherConfig cfg, CancellationToken ct)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(cfg.BugReportUrl, new
            {
                action = "mine", machine = AccessControl.MachineId,
            }, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var m = Json.Deserialize<MineResponse>(await resp.Content.ReadAsByteArrayAsync(ct));
            // A successful reply with no list gives an empty list, while null means the request
            // failed, so callers can tell "none" from "couldn't load".
            return m?.Ok == true ? (m.Reports ?? new List<MyBugReport>()) : null;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }

    /// <summary>Local, per-machine record of which reports have been read.</summary>
    static string SeenPath => Path.Combine(LauncherConfig.DataDir, "bugreports.json");

    /// <summary>How many of the reports are updated since this machine last opened them.</summary>
    public static int CountUnseen(IEnumerable<MyBugReport> reports)
    {
        var seen = LoadSeen();
        // Only reports with an Updated time can count: one never marked, or marked at 10:00 and
        // updated at 11:00, is unseen; one marked at 11:00 and updated at 10:00 is not.
        return reports.Count(r => r.Updated is { } updated
            && (!seen.Seen.TryGetValue(r.Id, out var at) || at < updated));
    }

    public static void MarkSeen(IEnumerable<MyBugReport> reports)
    {
        try
        {
            // Loading first and merging keeps entries for reports not in this batch; any I/O or
            // serialisation error is swallowed, so marking is best effort.
            var seen = LoadSeen();
            foreach (MyBugReport r in reports)
                if (r.Updated is { } updated) seen.Seen[r.Id] = updated;
            Directory.CreateDirectory(LauncherConfig.DataDir);
            File.WriteAllBytes(SeenPath, Json.Serialize(seen));
        }
        catch { }
    }

    static SeenFile LoadSeen()
    {
        try
        {
            // A missing or unreadable file, or one that deserialises to null, gives an empty
            // record, making every report with an Updated time unseen.
            if (File.Exists(SeenPath))
                return Json.Deserialize<SeenFile>(File.ReadAllBytes(SeenPath)) ?? new SeenFile();
        }
        catch { }
        return new SeenFile();
    }

    sealed class SeenFile
    {
        /// <summary>
        /// Keyed by report id; the value is the report's Updated time when it was last marked seen.
        /// </summary>
        public Dictionary<string, DateTimeOffset> Seen { get; set; } = new();
    }

    sealed class Response
    {
        public bool ok { get; set; }
        public string? error { get; set; }
        public string? id { get; set; }
    }

    sealed class MineResponse
    {
        public bool Ok { get; set; }
        public List<MyBugReport>? Reports { get; set; }
    }

    /// <summary>Load an image from disk, refusing files over <see cref="MaxSourceBytes"/>.</summary>
    public static BitmapSource LoadImage(string path)
    {
        var info = new FileInfo(path);
        // 25 * 1024 * 1024 = 26,214,400 bytes; larger files are rejected before any decoding.
        if (info.Length > MaxSourceBytes) throw new InvalidDataException("too large");
        using var stream = File.OpenRead(path);
        // OnLoad decodes all pixels now, so the bitmap stays valid after the stream is disposed;
        // freezing lets it cross threads.
        var f = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        f.Freeze();
        return f;
    }

    /// <summary>Longest edge and output size kept under the server's image cap.</summary>
    const int MaxEdge = 1920;
    const int MaxBytes = 2_800_000;

    /// <summary>The largest source file that is read.</summary>
    public const long MaxSourceBytes = 25 * 1024 * 1024;

    public static byte[] ToJpeg(BitmapSource src)
    {
        // Down the resolution ladder and up the compression until it fits.
        foreach ((int edge, int qual) in new[] { (MaxEdge, 85), (MaxEdge, 70), (1440, 70), (1080, 60) })
        {
            // Each attempt encodes from the original src, not the previous output; the first
            // result at or under 2,800,000 bytes wins, and if all four fail it throws.
            byte[] b = Encode(src, edge, qual);
            if (b.Length <= MaxBytes) return b;
        }
        throw new InvalidDataException("too large");
    }

    static byte[] Encode(BitmapSource src, int maxEdge, int quality)
    {
        BitmapSource work = src;
        // E.g. 3840x2160 with maxEdge 1920 gives scale 0.5, so 1920x1080; images already within
        // the edge get 1.0 and are never enlarged.
        double scale = Math.Min(1.0, (double)maxEdge / Math.Max(src.PixelWidth, src.PixelHeight));
        if (scale < 1)
            work = new TransformedBitmap(src, new ScaleTransform(scale, scale));

        // JPEG has no alpha, so anything other than plain BGR is converted first.
        if (work.Format != PixelFormats.Bgr24 && work.Format != PixelFormats.Bgr32)
            work = new FormatConvertedBitmap(work, PixelFormats.Bgr32, null, 0);

        var enc = new JpegBitmapEncoder { QualityLevel = quality };
        enc.Frames.Add(BitmapFrame.Create(work));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
