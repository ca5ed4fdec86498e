// Stand-in for the game's web site and for the program that publishes the game to it; both are
// outside this repository.
namespace LostWithin.SiteServer;

/// <summary>
/// Publishes a game folder or serves a site until killed; other arguments print usage and return 2.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        switch (args)
        {
            case ["publish", var gameDir, var siteDir, var version, var exe]:
                var manifest = await Publisher.PublishAsync(gameDir, siteDir, version, exe);
                Console.WriteLine($"Published {manifest.Files.Count} files as version {version} to {siteDir}");
                return 0;
            case ["serve", var siteDir, var port] when int.TryParse(port, out int p):
                using (var site = Site.Start(siteDir, p))
                {
                    Console.WriteLine($"Serving {siteDir} at {site.Url}");
                    await Task.Delay(Timeout.Infinite);
                }
                return 0;
            default:
                Console.Error.WriteLine("usage: SiteServer publish <gameDir> <siteDir> <version> <exe>");
                Console.Error.WriteLine("       SiteServer serve <siteDir> <port>");
                return 2;
        }
    }
}
