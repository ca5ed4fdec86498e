/*
 * Tests the launcher's handling of server answers, crash detection, saved settings and text rules.
 * Responder is a minimal HTTP server on a free loopback port that answers every request with one
 * status and body; the tests use it to check how AccessControl and BugReportClient map answers to
 * results. CrashDetectorTests point XDG_DATA_HOME at a temporary folder, lay out Saved/Logs and
 * Saved/Crashes folders under it, and restore the variable afterwards. TextRulesTests change the
 * language and cultures and restore them in Dispose, because Loc.I and the cultures are
 * process-wide.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using LostWithin.Launcher;
using LostWithin.Shared;
using Xunit;

namespace LostWithin.Tests;

/// <summary>Answers every request with one status and body.</summary>
public sealed class Responder : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    public Responder(int status, string body)
    {
        Url = $"http://127.0.0.1:{SiteServer.Site.FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                // The request body is read and discarded before the answer is sent.
                ctx.Request.InputStream.CopyTo(Stream.Null);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

public sealed class ClientAnswerTests
{
    /// <summary>
    /// An unknown error such as "locked" counts as Unreachable, and so does a 500, even with
    /// ok:true in its body.
    /// </summary>
    [Theory]
    [InlineData(200, """{"ok":true}""", ActivationResult.Ok)]
    [InlineData(200, """{"ok":false,"error":"invalid"}""", ActivationResult.Invalid)]
    [InlineData(200, """{"ok":false,"error":"used"}""", ActivationResult.Used)]
    [InlineData(200, """{"ok":false,"error":"revoked"}""", ActivationResult.Revoked)]
    [InlineData(200, """{"ok":false,"error":"locked"}""", ActivationResult.Unreachable)]
    [InlineData(500, """{"ok":true}""", ActivationResult.Unreachable)]
    public async Task ActivateAsync_maps_the_answer(int status, string body, ActivationResult expected)
    {
        using var server = new Responder(status, body);
        Assert.Equal(expected, await AccessControl.ActivateAsync(server.Url, AccessKeys.Hash("LW-KM7QP-9XRTB-HWZNQ"), default));
    }

    /// <summary>
    /// A 413 with an empty body gives TooLarge from the status alone, and no case returns an id.
    /// </summary>
    [Theory]
    [InlineData(403, """{"ok":false,"error":"no_access"}""", BugSubmitResult.NoAccess)]
    [InlineData(429, """{"ok":false,"error":"rate_limit"}""", BugSubmitResult.RateLimit)]
    [InlineData(200, """{"ok":false,"error":"too_large"}""", BugSubmitResult.TooLarge)]
    [InlineData(200, """{"ok":false,"error":"bad_image"}""", BugSubmitResult.BadImage)]
    [InlineData(200, """{"ok":false,"error":"full"}""", BugSubmitResult.Full)]
    [InlineData(413, "", BugSubmitResult.TooLarge)]
    public async Task SubmitAsync_maps_the_error(int status, string body, BugSubmitResult expected)
    {
        using var server = new Responder(status, body);
        var cfg = new LauncherConfig { BugReportUrl = server.Url };
        // The image bytes are the three that IsJpeg in Site looks for.
        var (result, id) = await BugReportClient.SubmitAsync(cfg, "bug", "ui", "Menü", "Knopf", "Der Knopf fehlt im Menü.",
            "1.0", [0xFF, 0xD8, 0xFF], null, default);
        Assert.Equal((expected, null), (result, id));
    }
}

public sealed class CrashDetectorTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("lw-xdg-").FullName;
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly DateTime _start = DateTime.UtcNow;

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    public CrashDetectorTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldHome);
        Directory.Delete(_home, true);
    }

    /// <summary>
    /// Creates home/horror/Saved/&lt;parts&gt; and returns its full path.
    /// </summary>
    private string Saved(params string[] parts) =>
        Directory.CreateDirectory(Path.Combine([_home, "horror", "Saved", .. parts])).FullName;

    [Fact]
    public void A_clean_exit_without_a_crash_folder_is_no_crash()
    {
        File.WriteAllText(Path.Combine(Saved("Logs"), "horror.log"), "fine");
        // Exit code 0 with no Crashes folder gives null, even though a log exists.
        Assert.Null(CrashDetector.Check(_start, 0));
    }

    [Fact]
    public void A_new_crash_folder_gives_its_texts_with_the_log_last()
    {
        string dir = Saved("Crashes", "Crash-42");
        File.WriteAllText(Path.Combine(dir, "horror.log"), "log text");
        File.WriteAllText(Path.Combine(dir, "context.xml"), "<xml/>");
        File.WriteAllText(Path.Combine(dir, "dump.dmp"), "binary");

        // The crash folder's text files are joined with the log last, each ending in a newline,
        // and the .dmp file is left out.
        var crash = CrashDetector.Check(_start, 0)!;
        Assert.Equal("Crash-42", crash.LogName);
        Assert.Contains("<xml/>", crash.LogText);
        Assert.DoesNotContain("binary", crash.LogText);
        Assert.EndsWith("log text\n", crash.LogText);
    }

    [Fact]
    public void A_locked_crash_file_does_not_hide_the_others()
    {
        string dir = Saved("Crashes", "Crash-43");
        File.WriteAllText(Path.Combine(dir, "horror.log"), "log text");
        // Held with FileShare.None until the test ends, so this file cannot be read, yet the log
        // is still returned.
        using var locked = new FileStream(Path.Combine(dir, "context.xml"), FileMode.Create, FileAccess.Write, FileShare.None);

        Assert.EndsWith("log text\n", CrashDetector.Check(_start, 0)!.LogText);
    }

    [Fact]
    public void A_crash_exit_code_alone_takes_the_newest_log()
    {
        string logs = Saved("Logs");
        File.WriteAllText(Path.Combine(logs, "old.log"), "old");
        File.SetLastWriteTimeUtc(Path.Combine(logs, "old.log"), _start.AddMinutes(-1));
        File.WriteAllText(Path.Combine(logs, "horror.log"), "new");

        // A crash exit code with no crash folder takes the newest log; old.log is dated before the
        // start and is ignored.
        var crash = CrashDetector.Check(_start, unchecked((int)0xC0000005))!;
        Assert.Equal(("horror.log", unchecked((int)0xC0000005)), (crash.LogName, crash.ExitCode));
        Assert.DoesNotContain("old", crash.LogText);
    }

    [Fact]
    public void A_text_over_the_cap_keeps_its_end()
    {
        File.WriteAllText(Path.Combine(Saved("Logs"), "horror.log"), new string('x', 300_000) + "END");
        // Exit code 3 alone is enough to count as a crash here.
        var crash = CrashDetector.Check(_start, 3)!;
        Assert.StartsWith("[…]\n", crash.LogText);
        Assert.EndsWith("END\n", crash.LogText);
        // 280,004 is the four-character marker "[…]\n" plus 280,000 kept characters that end with
        // "END\n".
        Assert.Equal(280_004, crash.LogText!.Length);
    }
}

public sealed class LauncherConfigTests
{
    [Fact]
    public void Overrides_and_saved_settings_hold_across_load()
    {
        using var site = new TestSite();
        var cfg = LauncherConfig.Load();
        Assert.Equal(site.Site.Url + "game/", cfg.GameBaseUrl);
        Assert.Equal(site.Site.Url + "bugs/report.php", cfg.BugReportUrl);

        cfg.SaveLanguage("de");
        cfg.SaveAccess("abc");
        cfg.SaveInstallDir("/games/lw");
        cfg.SaveDownloadLimit(2048);
        // Reset so the assertion below shows that Load applies the saved limit to the throttle.
        DownloadThrottle.LimitKBps = 0;
        var again = LauncherConfig.Load();
        Assert.Equal(("de", "abc", "/games/lw", 2048), (again.Language, again.AccessKeyHash, again.InstallDir, again.DownloadLimitKBps));
        Assert.Equal(2048, DownloadThrottle.LimitKBps);

        // A broken settings file gives defaults: no language, no key, no limit, and the Game
        // folder under the data folder.
        File.WriteAllText(Path.Combine(site.DataDir, "settings.json"), "{ not json");
        var defaults = LauncherConfig.Load();
        Assert.Equal((null, null, 0), (defaults.Language, defaults.AccessKeyHash, DownloadThrottle.LimitKBps));
        Assert.Equal(Path.Combine(site.DataDir, "Game"), defaults.InstallDir);
    }
}

public sealed class TextRulesTests : IDisposable
{
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture, _uiCulture = CultureInfo.CurrentUICulture;

    public void Dispose()
    {
        (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (_culture, _uiCulture);
        Loc.I.SetLanguage("en");
    }

    [Fact]
    public void LaunchToken_signs_its_time()
    {
        string arg = LaunchToken.CommandLineArgument();
        // The shape is -LWLaunch=<unix seconds>.<40 hex digits>, the length of a SHA-1 HMAC.
        var m = System.Text.RegularExpressions.Regex.Match(arg, "^-LWLaunch=([0-9]+)\\.([0-9a-f]{40})$");
        Assert.True(m.Success, arg);
        // The time must be from the last 5 seconds.
        Assert.InRange(long.Parse(m.Groups[1].Value), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // Reads the private Secret constant by reflection and recomputes the HMAC over "LWLAUNCH|"
        // plus the seconds.
        string secret = (string)typeof(LaunchToken).GetField("Secret", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;
        Assert.Equal(Convert.ToHexStringLower(HMACSHA1.HashData(Encoding.UTF8.GetBytes(secret),
            Encoding.UTF8.GetBytes("LWLAUNCH|" + m.Groups[1].Value))), m.Groups[2].Value);
    }

    [Fact]
    public void DownloadThrottle_Format_labels_the_steps()
    {
        Loc.I.SetLanguage("de");
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        Assert.Equal(Loc.T("limit.off"), DownloadThrottle.Format(0));
        Assert.NotEqual("limit.off", DownloadThrottle.Format(0));
        Assert.Equal("512 KB/s", DownloadThrottle.Format(512));
        // 1536 KB/s is shown as MB/s with the German decimal comma, while 512 stays in KB/s.
        Assert.Equal("1,5 MB/s", DownloadThrottle.Format(1536));
    }

    /// <summary>
    /// "- " with a space, "* " and "• " mark bullets; "-Mehr" has no space and is not a bullet.
    /// </summary>
    private static PatchNote Note(string? titleEn, List<string>? linesEn) => new()
    {
        Version = "0.4.1", Title = "Neu", Lines = ["- Mehr Gegner", "-Mehr", "* Stern", "• Punkt"], TitleEn = titleEn, LinesEn = linesEn,
    };

    [Fact]
    public void PatchNoteVm_takes_English_field_by_field()
    {
        Loc.I.SetLanguage("de");
        Assert.Equal("Neu", new PatchNoteVm(Note("New", ["More"])).Title);

        Loc.I.SetLanguage("en");
        // English title and English lines are taken separately: a null LinesEn keeps the German
        // lines, and a blank TitleEn keeps the German title.
        var titleOnly = new PatchNoteVm(Note("New", null));
        Assert.Equal(("v0.4.1", "New", "Mehr Gegner"), (titleOnly.Version, titleOnly.Title, titleOnly.Lines[0].Text));
        var linesOnly = new PatchNoteVm(Note(" ", ["More enemies"]));
        Assert.Equal(("Neu", "More enemies"), (linesOnly.Title, linesOnly.Lines.Single().Text));
    }

    [Fact]
    public void PatchLineVm_finds_bullets()
    {
        var lines = new PatchNoteVm(Note(null, null)).Lines;
        Assert.Equal([true, false, true, true], lines.Select(l => l.IsBullet));
        Assert.Equal(["Mehr Gegner", "-Mehr", "Stern", "Punkt"], lines.Select(l => l.Text));
    }

    [Fact]
    public void Loc_formats_falls_back_and_tells_of_changes()
    {
        int changes = 0;
        Action count = () => changes++;
        Loc.I.Changed += count;
        Loc.I.SetLanguage("en");
        Loc.I.Changed -= count;
        // One SetLanguage call raises Changed once.
        Assert.Equal(1, changes);
        Assert.Equal("Image: 1920 × 1080 pixels", Loc.T("bug.image.ready", 1920, 1080));
        // An unknown key comes back as itself.
        Assert.Equal("no.such.key", Loc.T("no.such.key"));

        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de-AT");
        // An unsupported language falls back to the UI culture's language, here German from de-AT.
        Loc.I.SetLanguage("fr");
        Assert.Equal(("de", "Neu"), (Loc.I.Lang, Loc.T("bug.status.new")));
    }
}
