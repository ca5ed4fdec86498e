/*
 * Checks the shared helpers against known results. Content-defined chunking must hash the whole
 * file, bound its block sizes and keep most blocks unchanged after an insertion. File hashing must
 * match SHA-256 and refuse relative paths that could leave a folder. Access keys, JSON settings
 * and the layout of report and storage paths are covered by the remaining tests.
 */
using System.Security.Cryptography;
using System.Text;
using LostWithin.Shared;
using Xunit;

namespace LostWithin.Tests;

public sealed class CdcTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, so files from one test never meet
    /// another's.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lw-cdc-").FullName;

    /// <summary>
    /// Runs after every test and removes the folder with everything written into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Random file names let one test write several inputs side by side.
    /// </summary>
    private string Write(byte[] data)
    {
        string path = Path.Combine(_dir, Path.GetRandomFileName());
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// A fixed seed makes the bytes the same on every run, so block counts and hashes are
    /// repeatable; a different seed gives independent data.
    /// </summary>
    internal static byte[] RandomBytes(int n, int seed)
    {
        var data = new byte[n];
        new Random(seed).NextBytes(data);
        return data;
    }

    [Fact]
    public async Task ChunkFileAsync_cuts_bounded_blocks_with_their_hashes()
    {
        byte[] data = RandomBytes(12 << 20, 1);
        var offsets = new List<long>();
        // The onBlock callback reports each block's start offset, which is used below to re-hash
        // each block from the source bytes.
        var (file, blocks) = await Cdc.ChunkFileAsync(Write(data), onBlock: (o, _, _) => offsets.Add(o));

        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(data)), file);
        Assert.True(blocks.Count > 2);
        // Every block but the last lies between MinSize + 1 and MaxSize; the last may be shorter
        // because the file simply ends.
        Assert.All(blocks[..^1], b => Assert.InRange(b.S, Cdc.MinSize + 1, Cdc.MaxSize));
        // The sizes add up to the file length, so blocks neither overlap nor leave gaps.
        Assert.Equal(data.Length, blocks.Sum(b => (long)b.S));
        for (int i = 0; i < blocks.Count; i++)
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(data.AsSpan((int)offsets[i], blocks[i].S))), blocks[i].H);
    }

    [Fact]
    public async Task An_insertion_moves_only_the_blocks_around_it()
    {
        byte[] data = RandomBytes(16 << 20, 2);
        int at = data.Length / 2;
        // Inserts 1000 random bytes exactly in the middle of 16 MiB of data.
        byte[] changed = [.. data[..at], .. RandomBytes(1000, 3), .. data[at..]];

        var (_, before) = await Cdc.ChunkFileAsync(Write(data));
        var (_, after) = await Cdc.ChunkFileAsync(Write(changed));

        var kept = before.Select(b => b.H).ToHashSet();
        long end = 0;
        // The lambda adds up block ends while it counts, so prefix is the number of leading blocks
        // that end at or before the insertion point.
        int prefix = before.TakeWhile(b => (end += b.S) <= at).Count();
        Assert.True(prefix > 0);
        // Those leading blocks lie wholly before the change and must come out with the same
        // hashes.
        Assert.Equal(before.Take(prefix).Select(b => b.H), after.Take(prefix).Select(b => b.H));
        // At most two of the original blocks may vanish; the cut points after the insertion fall
        // back in line with the old ones.
        Assert.True(after.Count(b => kept.Contains(b.H)) >= before.Count - 2);
    }

    [Fact]
    public async Task An_empty_file_gives_no_blocks()
    {
        // A zero-length file still gets a file hash but no blocks.
        var (file, blocks) = await Cdc.ChunkFileAsync(Write([]));
        Assert.Empty(blocks);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData([])), file);
    }
}

public sealed class FileHashingTests
{
    [Fact]
    public async Task Sha256Async_hashes_the_whole_file()
    {
        string path = Path.GetTempFileName();
        byte[] data = CdcTests.RandomBytes(3 << 20, 4);
        File.WriteAllBytes(path, data);
        try { Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(data)), await FileHashing.Sha256Async(path)); }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData("")]
    [InlineData("../x")]
    [InlineData("a/../../x")]
    [InlineData("/etc/passwd")]
    [InlineData("C:/x")]
    [InlineData("a\\x")]
    [InlineData("a//x")]
    [InlineData("a/./x")]
    [InlineData("a/")]
    public void Paths_that_could_leave_the_folder_are_refused(string path)
    {
        // Each input must fail both checks: IsSafeRelativePath returns false and ResolveUnder
        // throws rather than returning a path.
        Assert.False(FileHashing.IsSafeRelativePath(path));
        Assert.Throws<InvalidDataException>(() => FileHashing.ResolveUnder("game", path));
    }

    [Fact]
    public void A_safe_path_resolves_under_the_folder()
    {
        string root = Path.GetFullPath("game");
        // Forward slashes are turned into platform separators below the full root path.
        Assert.Equal(Path.Combine(root, "Content", "a.pak"), FileHashing.ResolveUnder(root, "Content/a.pak"));
    }

    [Theory]
    [InlineData("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", true)]
    [InlineData("E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855", false)]
    [InlineData("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b85", false)]
    [InlineData("g3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", false)]
    public void IsValidSha256_takes_64_lowercase_hex_digits(string hex, bool valid) =>
        Assert.Equal(valid, FileHashing.IsValidSha256(hex));
}

public sealed class AccessKeysTests
{
    [Fact]
    public void A_generated_key_looks_valid()
    {
        string key = AccessKeys.Generate();
        // The key has a fixed prefix and three groups of five characters drawn from an alphabet
        // without 0, 1, I, L, O or U.
        Assert.Matches("^LW-[2-9A-HJKMNP-TV-Z]{5}-[2-9A-HJKMNP-TV-Z]{5}-[2-9A-HJKMNP-TV-Z]{5}$", key);
        Assert.True(AccessKeys.LooksValid(key));
        // Dropping one character is enough for LooksValid to refuse the key.
        Assert.False(AccessKeys.LooksValid(key[..^1]));
    }

    [Fact]
    public void Spellings_of_one_key_give_one_hash()
    {
        string hash = AccessKeys.Hash("LW-KM7QP-9XRTB-HWZN0");
        // Case, spaces instead of dashes, a missing prefix and a letter o in place of a zero all
        // give the same hash as the canonical spelling.
        Assert.Equal(hash, AccessKeys.Hash("lw km7qp 9xrtb hwzno"));
        Assert.Equal(hash, AccessKeys.Hash("KM7QP9XRTBHWZN0"));
        Assert.NotEqual(hash, AccessKeys.Hash("LW-KM7QP-9XRTB-HWZN2"));
    }
}

public sealed class JsonTests
{
    [Fact]
    public void Reads_past_a_bom_and_writes_camelCase_without_nulls()
    {
        var file = new ManifestFile { Path = "a.pak", Size = 5, Sha256 = "ab" };
        string text = Encoding.UTF8.GetString(Json.Serialize(file));
        // The serializer writes lowercase property names, adds a space after the colon, and leaves
        // out the null Blocks property.
        Assert.Contains("\"sha256\": \"ab\"", text);
        Assert.DoesNotContain("blocks", text);

        // A UTF-8 byte-order mark before the JSON must not stop deserialization.
        byte[] withBom = [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("{\"path\":\"b\",\"blocks\":[{\"s\":3,\"h\":\"cd\"}]}")];
        var read = Json.Deserialize<ManifestFile>(withBom)!;
        Assert.Equal("b", read.Path);
        Assert.Equal(3, read.Blocks![0].S);
    }
}

public sealed class LayoutTests
{
    [Fact]
    public void Kinds_labels_and_open_states()
    {
        Assert.True(BugLayout.IsIdea("idea"));
        Assert.False(BugLayout.IsIdea("Idea"));
        // An unknown category or status falls back to a default label, and any status other than
        // done or rejected counts as open.
        Assert.Equal("Sonstiges", BugLayout.CategoryDe("unknown"));
        Assert.Equal("Neu", BugLayout.StatusDe("unknown"));
        Assert.Equal("In Arbeit", BugLayout.StatusDe("progress"));
        Assert.Equal("Geplant", BugLayout.IdeaStatusDe("progress"));
        Assert.True(BugLayout.IsOpen("whatever"));
        Assert.False(BugLayout.IsOpen("done"));
        Assert.False(BugLayout.IsOpen("rejected"));
    }

    [Fact]
    public void Paths_spread_by_the_first_two_hex_digits()
    {
        Assert.Equal("bugs/r-1a2b.json", BugLayout.ReportPath("1a2b"));
        // Blob and block files go into a subfolder named after the first two characters of the
        // hash, which keeps folders from growing too large.
        Assert.Equal("files/ab/abcdef", ServerLayout.BlobPath("abcdef"));
        Assert.Equal("blocks/ab/abcdef", ServerLayout.BlockPath("abcdef"));
    }
}
