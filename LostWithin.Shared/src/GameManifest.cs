using System.Text.Json.Serialization;

namespace LostWithin.Shared;

/// <summary>
/// Spiel-Manifest: Server ↔ Launcher. Liegt auf dem Server unter <see cref="ServerLayout.ManifestName"/>;
/// der Launcher lädt es und prüft die lokale Installation auf Abweichungen.
/// Dateien mit <see cref="ManifestFile.Blocks"/> sind inhaltsadressiert (<see cref="ServerLayout.BlockPath"/>):
/// enthalten zwei Versionen die gleichen Bausteine, lädt der Launcher nur die neuen. Dateien ohne Bausteine
/// liegen als Ganzdatei unter <see cref="ServerLayout.BlobPath"/>.
/// </summary>
public sealed class GameManifest
{
    public int Schema { get; set; } = 1;
    public string Version { get; set; } = "0.1.0";
    public DateTimeOffset BuildDate { get; set; } = DateTimeOffset.UtcNow;
    public string Exe { get; set; } = "horror.exe";
    public List<ManifestFile> Files { get; set; } = [];

    /// <summary>
    /// Computed from Files; never written to or read from JSON.
    /// </summary>
    [JsonIgnore]
    public long TotalSize => Files.Sum(f => f.Size);
}

public sealed class ManifestFile
{
    /// <summary>
    /// Relative path; ResolveUnder accepts only '/'-separated paths without "." or ".." segments.
    /// </summary>
    public string Path { get; set; } = "";
    /// <summary>
    /// Length in bytes; TotalSize adds these up.
    /// </summary>
    public long Size { get; set; }
    /// <summary>SHA-256 der Gesamtdatei nach dem Zusammenbauen – unabhängig davon, ob Bausteine benutzt wurden.</summary>
    public string Sha256 { get; set; } = "";
    /// <summary>Inhaltsadressierte Bausteine in Dateireihenfolge; <c>null</c> = Ganzdatei.</summary>
    public List<BlockRef>? Blocks { get; set; }
}
