using System.Buffers;
using System.Security.Cryptography;

namespace LostWithin.Shared;

/// <summary>
/// Dateien prüfen: SHA-256 in 1-MiB-Stücken mit Puffer aus dem gemeinsamen Pool, dazu Prüfungen für
/// Pfade und Hashes aus dem Manifest.
/// </summary>
public static class FileHashing
{
    private const int BufferSize = 1 << 20;

    public static async Task<string> Sha256Async(string path, Action<long>? progress = null,
        CancellationToken ct = default)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: BufferSize, options: FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            int read;
            // The rented array may be larger than requested, so each read is limited to
            // BufferSize.
            while ((read = await fs.ReadAsync(buffer.AsMemory(0, BufferSize), ct)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                progress?.Invoke(read);
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Nur sichere relative Pfade – niemals absolut, nie <c>..</c>, eindeutige Trennzeichen.
    /// </summary>
    public static bool IsSafeRelativePath(string relPath)
    {
        if (string.IsNullOrWhiteSpace(relPath)) return false;
        // Backslashes, a leading slash and colons (drive letters such as "C:") are rejected, so
        // '/' is the only separator.
        if (relPath.Contains('\\') || relPath.StartsWith('/') || relPath.Contains(':')) return false;
        var parts = relPath.Split('/');
        // Empty segments rule out "a//b" and a trailing slash; "." and ".." segments are rejected
        // outright.
        return parts.All(p => p.Length > 0 && p != "." && p != "..");
    }

    public static bool IsValidSha256(string hex) =>
        hex is { Length: 64 } && hex.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// Lokalen Pfad aus relativem bilden und prüfen, dass er im Zielordner bleibt.
    /// </summary>
    public static string ResolveUnder(string root, string relPath)
    {
        if (!IsSafeRelativePath(relPath))
            throw new InvalidDataException($"Unsicherer Pfad im Manifest: {relPath}");
        // The trailing separator keeps a sibling such as "game2" from passing the prefix check for
        // root "game".
        string rootFull = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(rootFull, relPath.Replace('/', Path.DirectorySeparatorChar)));
        // Checked again after the full path is resolved; the comparison ignores case.
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Pfad verlässt den Spielordner: {relPath}");
        return full;
    }
}
