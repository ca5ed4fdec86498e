/*
 * Brings the install folder into line with a server manifest and records what it installed.
 * InstallAsync first resolves every manifest path under the install folder and checks the form of
 * every hash. It then sorts the files into trusted ones (listed with that hash in the saved state
 * and of the right size), ones hashed and found matching, and stale ones. For stale files that
 * have a block list and an old copy on disk, the old copy is chunked so its blocks can be reused.
 * RebuildAsync then rebuilds the stale files in parallel, each into a .part file filled from
 * reused blocks or from downloads through DownloadAsync, while Meter turns byte counts from every
 * worker into progress for each phase.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using LostWithin.Shared;

namespace LostWithin.Launcher;

/// <summary>
/// Install and update of the game from the server's manifest: whole files and content-defined
/// blocks, several files at once, every download throttled and hash-checked.
/// </summary>
public static class GameInstaller
{
    /// <summary>
    /// One client is shared by the feeds, blobs and blocks, so parallel downloads reuse its
    /// connections.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Maps each installed manifest path to the SHA-256 it had when written; InstallAsync trusts a
    /// file listed here with the manifest's hash and the right size.
    /// </summary>
    static string StatePath => Path.Combine(LauncherConfig.DataDir, "installed.json");

    /// <summary>A feed file (status, manifest, patch notes); null when the server can't give it.</summary>
    public static async Task<T?> FetchAsync<T>(LauncherConfig cfg, string name, CancellationToken ct) where T : class
    {
        try
        {
            using var resp = await Http.GetAsync(cfg.GameBaseUrl + name, ct);
            // Any non-success status gives null, just as a network failure does, so callers see a
            // single "not available" case.
            if (!resp.IsSuccessStatusCode) return null;
            return Json.Deserialize<T>(await resp.Content.ReadAsByteArrayAsync(ct));
        }
        // A caller cancel (window closing) is not reported as "unreachable".
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }

    public static InstalledState? LoadState()
    {
        try
        {
            // A missing, unreadable or unparsable state file gives null, which makes InstallAsync
            // hash every file before trusting it.
            if (File.Exists(StatePath)) return Json.Deserialize<InstalledState>(File.ReadAllBytes(StatePath));
        }
        catch { }
        return null;
    }

    public static async Task<InstalledState> InstallAsync(LauncherConfig cfg, GameManifest manifest,
        IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        // Everything the server names is checked before anything is written.
        FileHashing.ResolveUnder(cfg.InstallDir, manifest.Exe);
        // The tests expect a path that leaves the install folder to throw InvalidDataException
        // here, before any folder is created.
        var files = manifest.Files.Select(f => (File: f, Local: FileHashing.ResolveUnder(cfg.InstallDir, f.Path))).ToList();
        // Hashes are checked too, because they are later compared as strings and become server
        // paths through BlobPath and BlockPath.
        if (manifest.Files.Any(f => !FileHashing.IsValidSha256(f.Sha256) || f.Blocks?.Any(b => !FileHashing.IsValidSha256(b.H)) == true))
            throw new InvalidDataException("Invalid hash in the manifest");

        // Listed in the saved state and of the right size: up to date without hashing.
        var old = LoadState();
        // With no saved state, old is null, so the comparison is null against a hash and fails,
        // and every file lands in unsure.
        var unsure = files.Where(f => !(new FileInfo(f.Local) is { Exists: true } info && info.Length == f.File.Size
            && old?.Files.GetValueOrDefault(f.File.Path) == f.File.Sha256)).ToList();
        // The total covers only unsure files, because trusted files are never read.
        var verify = new Meter(progress, "verify", unsure.Sum(f => f.File.Size));
        var stale = new List<(ManifestFile File, string Local)>();
        // Size is tested before hashing, so a missing or wrong-sized file is marked stale without
        // being read.
        foreach (var (file, local) in unsure)
            if (new FileInfo(local) is not { Exists: true } info || info.Length != file.Size
                || await FileHashing.Sha256Async(local, n => verify.Add(n), ct) != file.Sha256)
                stale.Add((file, local));

        // Blocks that the old version of a file already holds are copied, not downloaded.
        var held = new Dictionary<string, Dictionary<string, long>>();
        // Only files with a block list and a copy on disk are chunked; files without blocks are
        // always downloaded whole.
        var withOld = stale.Where(s => s.File.Blocks is not null && File.Exists(s.Local)).ToList();
        var scan = new Meter(progress, "verify", withOld.Sum(s => new FileInfo(s.Local).Length));
        foreach (var (_, local) in withOld)
        {
            var offsets = held[local] = new Dictionary<string, long>();
            // TryAdd keeps the first offset of a hash that repeats in the old file; any copy with
            // that hash serves.
            await Cdc.ChunkFileAsync(local, n => scan.Add(n), ct, (offset, _, hash) => offsets.TryAdd(hash, offset));
        }

        // Block-less files count in full, block files count only the blocks their old copy lacks;
        // e.g. 10 blocks with 8 held counts the sizes of the 2 missing ones.
        var download = new Meter(progress, "download", stale.Sum(s => s.File.Blocks is null ? s.File.Size
            : s.File.Blocks.Where(b => held.GetValueOrDefault(s.Local)?.ContainsKey(b.H) != true).Sum(b => (long)b.S)));
        // Parallel.ForEachAsync cancels the remaining files on the first failure and rethrows it,
        // so the state below is not saved.
        await Parallel.ForEachAsync(stale, new ParallelOptions { MaxDegreeOfParallelism = cfg.ParallelDownloads, CancellationToken = ct },
            (s, token) => new ValueTask(RebuildAsync(cfg, s.File, s.Local, held.GetValueOrDefault(s.Local), download, token)));

        // Lists every manifest file, trusted and already matching ones included, with the
        // manifest's hash.
        var state = new InstalledState
        {
            Version = manifest.Version, Exe = manifest.Exe,
            Files = manifest.Files.ToDictionary(f => f.Path, f => f.Sha256, StringComparer.Ordinal),
        };
        Directory.CreateDirectory(LauncherConfig.DataDir);
        // Written only after every rebuild succeeded, so after a failure the old state stays and
        // rebuilt files are hashed again next time.
        File.WriteAllBytes(StatePath, Json.Serialize(state));
        return state;
    }

    /// <summary>Writes the new file beside the target and moves it over only once its hash matches.</summary>
    static async Task RebuildAsync(LauncherConfig cfg, ManifestFile file, string local,
        Dictionary<string, long>? held, Meter meter, CancellationToken ct)
    {
        // The .part file sits beside the target, so the final move stays within one folder.
        string temp = local + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        try
        {
            // FileMode.Create truncates any .part file left by an earlier run.
            await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true))
            {
                if (file.Blocks is null)
                    await DownloadAsync(cfg.GameBaseUrl + ServerLayout.BlobPath(file.Sha256), output, meter, ct);
                else
                {
                    // The old file is opened only when some of its blocks are held, and it is
                    // closed at the end of this block, before File.Move replaces it.
                    await using var oldFile = held is null ? null : new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read);
                    foreach (BlockRef block in file.Blocks)
                    {
                        byte[] data;
                        // Blocks are written in manifest order; a held block is read from its old
                        // offset, using the new manifest's size S.
                        if (held?.TryGetValue(block.H, out long offset) == true)
                        {
                            data = new byte[block.S];
                            oldFile!.Position = offset;
                            await oldFile.ReadExactlyAsync(data, ct);
                        }
                        else
                        {
                            // A downloaded block is buffered whole, so its hash is checked before
                            // any byte reaches the output.
                            var received = new MemoryStream(block.S);
                            await DownloadAsync(cfg.GameBaseUrl + ServerLayout.BlockPath(block.H), received, meter, ct);
                            data = received.ToArray();
                            if (Convert.ToHexStringLower(SHA256.HashData(data)) != block.H)
                                throw new InvalidDataException($"Block {block.H} of {file.Path} does not match its hash");
                        }
                        await output.WriteAsync(data, ct);
                    }
                }
            }
            // This whole-file check also covers reused blocks; on a mismatch the throw skips the
            // move and leaves the installed file untouched.
            if (await FileHashing.Sha256Async(temp, ct: ct) != file.Sha256)
                throw new InvalidDataException($"{file.Path} does not match its hash");
            // After the move, the Delete in finally finds no file, which File.Delete does not
            // treat as an error.
            File.Move(temp, local, true);
        }
        finally { File.Delete(temp); }
    }

    static async Task DownloadAsync(string url, Stream output, Meter meter, CancellationToken ct)
    {
        // ResponseHeadersRead streams the body instead of buffering it whole.
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        await using var body = await resp.Content.ReadAsStreamAsync(ct);
        byte[] buffer = new byte[81920];
        int n;
        while ((n = await body.ReadAsync(buffer, ct)) > 0)
        {
            // Every chunk waits on DownloadThrottle before it is written and counted.
            await DownloadThrottle.ConsumeAsync(n, ct);
            await output.WriteAsync(buffer.AsMemory(0, n), ct);
            meter.Add(n);
        }
    }

    /// <summary>Counts one phase's bytes, from any thread, and reports them with their rate.</summary>
    sealed class Meter(IProgress<InstallProgress>? progress, string phase, long total)
    {
        readonly Stopwatch _clock = Stopwatch.StartNew();
        long _done;

        public void Add(long bytes)
        {
            // Interlocked.Add lets parallel workers add without a lock and returns this call's
            // running total. The rate divides by the seconds since the Meter was made, at least 1
            // ms; e.g. 10 MiB after 4 s reports 2.5 MiB/s.
            long done = Interlocked.Add(ref _done, bytes);
            progress?.Report(new InstallProgress(done, total, done / Math.Max(_clock.Elapsed.TotalSeconds, 0.001), phase));
        }
    }
}
