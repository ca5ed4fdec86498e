namespace LostWithin.Shared;

/// <summary>
/// Verzeichnislayout am Server: geteilt zwischen Launcher (liest) und Publisher (schreibt).
/// Inhaltsadressierte Ablage: die Datei <c>a4f1…</c> liegt unter
/// <c>files/a4/a4f1…</c>, Bausteine entsprechend unter <c>blocks/</c>.
/// </summary>
public static class ServerLayout
{
    public const string StatusName = "status.json";
    public const string ManifestName = "manifest.json";
    public const string KeysName = "keys.json";
    public const string Manifest2Name = "manifest2.json";
    public const string PatchNotesName = "patchnotes.json";
    public const string FilesDir = "files";
    public const string BlocksDir = "blocks";

    /// <summary>
    /// The first two hex characters pick one of 256 subfolders; the hash needs at least two
    /// characters or the slice throws.
    /// </summary>
    public static string BlobPath(string sha256) =>
        $"{FilesDir}/{sha256[..2]}/{sha256}";

    public static string BlockPath(string sha256) =>
        $"{BlocksDir}/{sha256[..2]}/{sha256}";
}
