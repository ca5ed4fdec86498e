/*
 * Checks GameInstaller against a test site: a fresh install, a block-level update, a corrupt block
 * and a path outside the install folder. The constructor builds a small game in the site's build
 * folder, with an 8 MiB random content file and a tiny exe. Each test publishes it with Publisher,
 * fetches the manifest through a LauncherConfig that points at the test site, and installs.
 * Recorder keeps the last download byte count, and the update test uses it to show that only
 * changed blocks were fetched.
 */
using LostWithin.Launcher;
using LostWithin.Shared;
using LostWithin.SiteServer;
using Xunit;

namespace LostWithin.Tests;

public sealed class InstallerTests : IDisposable
{
    private readonly TestSite _site = new();
    private readonly string _game;

    public InstallerTests()
    {
        _game = Path.Combine(_site.Root, "build");
        Directory.CreateDirectory(Path.Combine(_game, "Content"));
        // 8 << 20 is 8 MiB, enough for the publisher to give this file a block list.
        File.WriteAllBytes(Path.Combine(_game, "Content", "big.pak"), CdcTests.RandomBytes(8 << 20, 5));
        File.WriteAllText(Path.Combine(_game, "horror.exe"), "exe");
    }

    public void Dispose() => _site.Dispose();

    private sealed class Recorder : IProgress<InstallProgress>
    {
        public long Downloaded;
        /// <summary>
        /// Keeps only the latest download-phase total and ignores verify reports.
        /// </summary>
        public void Report(InstallProgress p) { if (p.Phase == "download") Downloaded = p.DoneBytes; }
    }

    private async Task<(GameManifest, long Downloaded)> PublishAndInstallAsync(string version)
    {
        await Publisher.PublishAsync(_game, _site.SiteDir, version, "horror.exe");
        // Load picks up the test site's URLs and folders.
        var cfg = LauncherConfig.Load();
        var manifest = await GameInstaller.FetchAsync<GameManifest>(cfg, ServerLayout.ManifestName, default);
        var recorder = new Recorder();
        await GameInstaller.InstallAsync(cfg, manifest!, recorder, default);
        return (manifest!, recorder.Downloaded);
    }

    private void AssertInstalledAsBuilt()
    {
        foreach (string rel in new[] { "Content/big.pak", "horror.exe" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(_game, rel)),
                File.ReadAllBytes(Path.Combine(LauncherConfig.Load().InstallDir, rel)));
    }

    private void ChangeBigFile()
    {
        using var fs = File.OpenWrite(Path.Combine(_game, "Content", "big.pak"));
        // Overwrites 100 bytes at 5 MiB without changing the length, so only the block or blocks
        // around that offset change.
        fs.Position = 5 << 20;
        fs.Write(CdcTests.RandomBytes(100, 6));
    }

    [Fact]
    public async Task A_fresh_install_gives_the_published_files_and_saves_the_state()
    {
        var (manifest, _) = await PublishAndInstallAsync("1.0");
        AssertInstalledAsBuilt();
        var state = GameInstaller.LoadState()!;
        Assert.Equal(("1.0", "horror.exe"), (state.Version, state.Exe));
        Assert.Equal(manifest.Files.Single(f => f.Path == "Content/big.pak").Sha256, state.Files["Content/big.pak"]);
    }

    [Fact]
    public async Task An_update_downloads_only_the_changed_blocks()
    {
        var (v1, _) = await PublishAndInstallAsync("1.0");
        ChangeBigFile();
        var (v2, downloaded) = await PublishAndInstallAsync("1.1");

        var oldBlocks = v1.Files.Single(f => f.Blocks is not null).Blocks!.Select(b => b.H).ToHashSet();
        var newBlocks = v2.Files.Single(f => f.Blocks is not null).Blocks!.Where(b => !oldBlocks.Contains(b.H)).ToList();
        // The change can fall on a block boundary and touch two blocks, hence a range of 1 to 2.
        Assert.InRange(newBlocks.Count, 1, 2);
        // The bytes downloaded must equal the sizes of the new blocks alone.
        Assert.Equal(newBlocks.Sum(b => (long)b.S), downloaded);
        AssertInstalledAsBuilt();

        // A second install of the same version trusts the saved state and downloads nothing.
        var (_, again) = await PublishAndInstallAsync("1.1");
        Assert.Equal(0, again);
    }

    [Fact]
    public async Task A_corrupt_block_fails_and_leaves_the_old_file()
    {
        await PublishAndInstallAsync("1.0");
        string installed = Path.Combine(LauncherConfig.Load().InstallDir, "Content", "big.pak");
        byte[] before = File.ReadAllBytes(installed);
        var v1 = Json.Deserialize<GameManifest>(File.ReadAllBytes(Path.Combine(_site.SiteDir, "game", ServerLayout.ManifestName)))!;
        ChangeBigFile();
        var v2 = await Publisher.PublishAsync(_game, _site.SiteDir, "1.1", "horror.exe");
        var fresh = v2.Files.Single(f => f.Blocks is not null).Blocks!
            .First(b => v1.Files.Single(f => f.Blocks is not null).Blocks!.All(o => o.H != b.H));
        // Replaces one new block on the server with zeros of the right size, so its hash check
        // fails.
        File.WriteAllBytes(Path.Combine(_site.SiteDir, "game", ServerLayout.BlockPath(fresh.H)), new byte[fresh.S]);

        await Assert.ThrowsAsync<InvalidDataException>(() => GameInstaller.InstallAsync(LauncherConfig.Load(), v2, null, default));
        Assert.Equal(before, File.ReadAllBytes(installed));
        // The old file survives, and the finally in RebuildAsync removes the .part file.
        Assert.False(File.Exists(installed + ".part"));
    }

    [Fact]
    public async Task A_path_out_of_the_folder_fails_before_anything_is_written()
    {
        var cfg = LauncherConfig.Load();
        // The first entry is valid and the second climbs out of the folder; the install folder
        // must not even be created.
        var manifest = new GameManifest
        {
            Files = [new ManifestFile { Path = "Content/ok.pak", Sha256 = new string('a', 64) },
                     new ManifestFile { Path = "../evil.dll", Sha256 = new string('b', 64) }],
        };
        await Assert.ThrowsAsync<InvalidDataException>(() => GameInstaller.InstallAsync(cfg, manifest, null, default));
        Assert.False(Directory.Exists(cfg.InstallDir));
    }
}
