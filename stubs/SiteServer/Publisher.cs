// Stand-in for the publisher of the game: writes the feed that the launcher installs from.
using LostWithin.Shared;

namespace LostWithin.SiteServer;

public static class Publisher
{
    /// <summary>
    /// Writes siteDir/game/manifest.json for the files of gameDir. Files over Cdc.MinSize are
    /// stored as blocks, smaller ones whole; what an earlier publish stored stays.
    /// </summary>
    public static async Task<GameManifest> PublishAsync(string gameDir, string siteDir, string version, string exe)
    {
        string game = Path.Combine(siteDir, "game");
        var manifest = new GameManifest { Version = version, Exe = exe, BuildDate = DateTimeOffset.UtcNow };
        foreach (string path in Directory.EnumerateFiles(gameDir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var file = new ManifestFile
            {
                Path = Path.GetRelativePath(gameDir, path).Replace(Path.DirectorySeparatorChar, '/'),
                Size = new FileInfo(path).Length,
            };
            if (file.Size > Cdc.MinSize)
            {
                using var source = File.OpenRead(path);
                (file.Sha256, file.Blocks) = await Cdc.ChunkFileAsync(path, onBlock: (offset, size, hash) =>
                {
                    var block = new byte[size];
                    source.Position = offset;
                    source.ReadExactly(block);
                    Store(game, ServerLayout.BlockPath(hash), block);
                });
            }
            else
            {
                file.Sha256 = await FileHashing.Sha256Async(path);
                Store(game, ServerLayout.BlobPath(file.Sha256), File.ReadAllBytes(path));
            }
            manifest.Files.Add(file);
        }
        Directory.CreateDirectory(game);
        await File.WriteAllBytesAsync(Path.Combine(game, ServerLayout.ManifestName), Json.Serialize(manifest));
        return manifest;
    }

    // Content-addressed: a stored hash already holds these bytes.
    private static void Store(string game, string relPath, byte[] data)
    {
        string target = Path.Combine(game, relPath);
        if (File.Exists(target)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllBytes(target, data);
    }
}
