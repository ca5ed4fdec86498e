namespace LostWithin.Launcher;

/// <summary>Installierter Stand: Version, Startdatei und je Build-Datei ein Hash-Wert.</summary>
public sealed class InstalledState
{
    public string? Version { get; set; }
    public string? Exe { get; set; }
    /// <summary>
    /// Ordinal keys: paths differing only in case are separate entries.
    /// </summary>
    public Dictionary<string, string> Files { get; set; } =
        new(StringComparer.Ordinal);
}
