using System.Buffers;
using System.Security.Cryptography;

namespace LostWithin.Shared;

/// <summary>Ein Baustein einer inhaltsadressierten Datei: Länge + Hash.</summary>
public sealed class BlockRef
{
    /// <summary>
    /// Block length in bytes and the lowercase hex SHA-256 of exactly those bytes.
    /// </summary>
    public int S { get; set; }
    public string H { get; set; } = "";
}

/// <summary>
/// Aufteilung in variable Blöcke per Rolling-Hash („content-defined chunking"): die Schnitte hängen vom
/// Inhalt ab, nicht vom Anfang – wird irgendwo eingefügt, rutschen nur die Blöcke drumherum, der Rest
/// bleibt gleich. Die Gear-Tabelle wird mit festem Saatwert von SplitMix64 erzeugt,
/// damit Launcher und Publisher dieselben Grenzen finden.
/// </summary>
public static class Cdc
{
    /// <summary>
    /// 256 KiB, 1 MiB and 4 MiB. Changing any of them moves the cut points, so every block hash of
    /// a published file changes.
    /// </summary>
    public const int MinSize = 256 << 10;
    public const int AvgSize = 1 << 20;
    public const int MaxSize = 4 << 20;

    // Vor AvgSize gilt die strengere Maske (22 Bits), danach die lockerere (18 Bits):
    // so streuen die Blocklängen enger um den Mittelwert.
    private const ulong MaskS = 0xFFFFFC0000000000;
    private const ulong MaskL = 0xFFFFC00000000000;

    private static readonly ulong[] Gear = BuildGear();

    private static ulong[] BuildGear()
    {
        var table = new ulong[256];
        // Seed and constants fix the table; a different table gives different boundaries, and the
        // launcher's blocks no longer match the published ones.
        ulong s = 0x4C6F737457697468ul;
        for (int i = 0; i < 256; i++)
        {
            s += 0x9E3779B97F4A7C15ul;
            ulong z = s;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ul;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBul;
            table[i] = z ^ (z >> 31);
        }
        return table;
    }

    /// <summary>Länge des nächsten Bausteins am Anfang von <paramref name="data"/> (mindestens 1).</summary>
    private static int Cut(ReadOnlySpan<byte> data)
    {
        int n = data.Length;
        // Only the last block of a file can be MinSize bytes or shorter; every other block is at
        // least MinSize + 1 bytes.
        if (n <= MinSize) return n;
        int avg = Math.Min(AvgSize, n);
        int max = Math.Min(MaxSize, n);
        ulong fp = 0;
        // Bytes before MinSize never enter the fingerprint; since fp shifts left by one per byte,
        // only the last 64 bytes affect it anyway.
        int i = MinSize;
        for (; i < avg; i++)
        {
            fp = (fp << 1) + Gear[data[i]];
            if ((fp & MaskS) == 0) return i + 1;
        }
        for (; i < max; i++)
        {
            fp = (fp << 1) + Gear[data[i]];
            if ((fp & MaskL) == 0) return i + 1;
        }
        // No cut point found, so the block ends at 4 MiB or at the end of the data.
        return max;
    }

    /// <summary>
    /// Datei in Bausteine zerlegen. Liefert SHA-256 der Gesamtdatei und die Bausteine. Der Eingabepuffer
    /// (8 MiB) wird vor jedem Schnitt nachgefüllt, sodass bis zum Dateiende stets MaxSize Daten vorliegen.
    /// </summary>
    public static async Task<(string file, List<BlockRef> blocks)> ChunkFileAsync(
        string path, Action<long>? progress = null, CancellationToken ct = default,
        Action<long, int, string>? onBlock = null)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: AvgSize,
            options: FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var blocks = new List<BlockRef>();
        byte[] buf = ArrayPool<byte>.Shared.Rent(8 << 20);
        try
        {
            int start = 0, end = 0;
            long offset = 0;
            bool eof = false;
            while (true)
            {
                // Refill once fewer than MaxSize bytes remain, so Cut always sees a full 4 MiB
                // window unless the file ends; a shorter window would move cut points.
                if (!eof && end - start < MaxSize)
                {
                    if (start > 0)
                    {
                        // Move the unconsumed tail to the front so the window stays contiguous.
                        Buffer.BlockCopy(buf, start, buf, 0, end - start);
                        end -= start;
                        start = 0;
                    }
                    while (end < buf.Length && end - start < MaxSize)
                    {
                        int r = await fs.ReadAsync(buf.AsMemory(end, buf.Length - end), ct);
                        if (r == 0) { eof = true; break; }
                        // Bytes are hashed as they are read, in file order, so the file hash
                        // covers every byte exactly once.
                        fileHash.AppendData(buf, end, r);
                        end += r;
                        progress?.Invoke(r);
                    }
                }
                // An empty file yields no blocks and the SHA-256 of empty input.
                if (end - start == 0) break;

                int n = Cut(buf.AsSpan(start, Math.Min(MaxSize, end - start)));
                string h = Convert.ToHexStringLower(SHA256.HashData(buf.AsSpan(start, n)));
                blocks.Add(new BlockRef { H = h, S = n });
                // offset is the block's byte position within the file.
                onBlock?.Invoke(offset, n, h);
                offset += n;
                start += n;
            }
            return (Convert.ToHexStringLower(fileHash.GetHashAndReset()), blocks);
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }
}
