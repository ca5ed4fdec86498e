namespace LostWithin.Shared;

/// <summary>
/// Patchnotizen. Liegen auf dem Server unter <see cref="ServerLayout.PatchNotesName"/>.
/// </summary>
public sealed class PatchNotesFile
{
    /// <summary>
    /// Entries keep the order of the file; nothing here sorts them by Version or Date.
    /// </summary>
    public List<PatchNote> Entries { get; set; } = [];
}

public sealed class PatchNote
{
    /// <summary>Server-Build, z. B. „0.4.123“.</summary>
    public string Version { get; set; } = "";
    public DateTimeOffset Date { get; set; }
    /// <summary>
    /// German title; TitleEn and LinesEn are optional English versions.
    /// </summary>
    public string Title { get; set; } = "";
    /// <summary>Zeilen der Notiz.</summary>
    public List<string> Lines { get; set; } = [];

    /// <summary>Englische Fassung des Titels; fehlt sie, gilt der deutsche.</summary>
    public string? TitleEn { get; set; }
    /// <summary>Englische Fassung von <see cref="Lines"/>; fehlt sie, gelten die deutschen Zeilen.</summary>
    public List<string>? LinesEn { get; set; }
}
