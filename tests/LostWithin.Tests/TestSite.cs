using LostWithin.SiteServer;
using Xunit;

// LOSTWITHIN_DATA_DIR and the download limit are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LostWithin.Tests;

/// <summary>A temporary data folder whose launcher.json points the launcher at the stand-in site.</summary>
public sealed class TestSite : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("lw-").FullName;
    public string SiteDir => Path.Combine(Root, "site");
    public string DataDir => Path.Combine(Root, "data");
    public Site Site { get; }

    public TestSite()
    {
        Directory.CreateDirectory(DataDir);
        Environment.SetEnvironmentVariable("LOSTWITHIN_DATA_DIR", DataDir);
        Site = Site.Start(SiteDir);
        File.WriteAllText(Path.Combine(DataDir, "launcher.json"),
            $$"""{ "gameBaseUrl": "{{Site.Url}}game", "bugReportUrl": "{{Site.Url}}bugs/report.php" }""");
    }

    public void Dispose()
    {
        Site.Dispose();
        Environment.SetEnvironmentVariable("LOSTWITHIN_DATA_DIR", null);
        Directory.Delete(Root, true);
    }
}
