/*
 * Drives one round trip for bug reports and ideas: two submissions, listing the sender's own
 * reports, reading the stored report file, answering one through the site's status file, and the
 * unseen counter before and after MarkSeen. The steps depend on each other's state, so their order
 * matters.
 */
using LostWithin.Launcher;
using LostWithin.Shared;
using Xunit;

namespace LostWithin.Tests;

public sealed class ReportTests
{
    [Fact]
    public async Task Reports_are_sent_listed_and_answered_through_the_site()
    {
        // The site is disposed when the test ends; its SiteDir is read and written directly below
        // to check and fake the server side.
        using var site = new TestSite();
        var cfg = LauncherConfig.Load();
        var (bug, bugId) = await BugReportClient.SubmitAsync(cfg, "bug", "crash", "Keller", "Absturz",
            "Das Spiel stürzt beim Laden ab.", "0.1.0", null, new CrashInfo("log", "Crash-1", 3), default);
        // An empty value in the fourth argument is still accepted for an idea, as the Ok result on
        // the next line shows.
        var (idea, ideaId) = await BugReportClient.SubmitAsync(cfg, "idea", "ui", "", "Tastenbelegung",
            "Tasten frei belegen können.", "0.1.0", null, null, default);
        Assert.Equal((BugSubmitResult.Ok, BugSubmitResult.Ok), (bug, idea));

        var mine = (await BugReportClient.MineAsync(cfg, default))!;
        // Both reports come back, in the order they were sent.
        Assert.Equal(new[] { bugId, ideaId }, mine.Select(r => r.Id));
        // The crash log name passed in the CrashInfo must survive into the stored JSON under the
        // path from BugLayout.ReportPath.
        var stored = Json.Deserialize<BugReport>(File.ReadAllBytes(Path.Combine(site.SiteDir, BugLayout.ReportPath(bugId!))))!;
        Assert.Equal("Crash-1", stored.LogName);
        // A fresh report with no reply counts as zero unseen.
        Assert.Equal(0, BugReportClient.CountUnseen(mine));

        var status = new BugStatusFile();
        status.Reports[bugId!] = new BugStatus { Status = "done", Reply = "Behoben", Updated = DateTimeOffset.UtcNow };
        // Writing the status file by hand stands in for an answer from the site; the next
        // MineAsync merges it into the listed report.
        File.WriteAllBytes(Path.Combine(site.SiteDir, BugLayout.StatusName), Json.Serialize(status));
        mine = (await BugReportClient.MineAsync(cfg, default))!;
        var answered = mine.Single(r => r.Id == bugId);
        Assert.Equal(("done", "Behoben"), (answered.Status, answered.Reply));
        Assert.Equal(1, BugReportClient.CountUnseen(mine));
        BugReportClient.MarkSeen(mine);
        Assert.Equal(0, BugReportClient.CountUnseen(mine));

        // A two-character title is refused with Invalid, while every other field matches the
        // accepted idea above.
        var (tooShort, _) = await BugReportClient.SubmitAsync(cfg, "idea", "ui", "", "ab",
            "Tasten frei belegen können.", "0.1.0", null, null, default);
        Assert.Equal(BugSubmitResult.Invalid, tooShort);
    }
}
