using LostWithin.Shared;

namespace LostWithin.Launcher;

/// <summary>Eine Patchnotiz für die WPF-Bindung: Titel + Datum + aufbereitete Zeilen.</summary>
public sealed class PatchNoteVm
{
    public PatchNoteVm(PatchNote n)
    {
        Version = "v" + n.Version;
        // UTC-Datum in lokale Zeit, dann übersetzte Schreibweise ("30. April 2026" / "April 30, 2026").
        Date  = n.Date.LocalDateTime.ToString(Loc.I.Lang == "de" ? "dd. MMMM yyyy" : "MMMM d, yyyy", Loc.I.Culture);
        // Titel/Zeilen je nach Sprache – mit Fallback auf die deutsche Fassung, falls die
        // englische noch nicht gepflegt ist.
        Title = UseEnglish(n) && !string.IsNullOrWhiteSpace(n.TitleEn) ? n.TitleEn : n.Title;
        // If LinesEn is empty, the German lines are shown, even when TitleEn is used.
        Lines = ((UseEnglish(n) && n.LinesEn is { Count: > 0 }) ? n.LinesEn : n.Lines)
                  .Select(l => new PatchLineVm(l)).ToList();
    }

    public string Version { get; }
    public string Date { get; }
    /// <summary>
    /// English is used only when the language is "en" and at least one English field is filled.
    /// Title and lines still fall back to German each on its own.
    /// </summary>
    private static bool UseEnglish(PatchNote n) => Loc.I.Lang == "en" && (!string.IsNullOrWhiteSpace(n.TitleEn) || (n.LinesEn is { Count: > 0 }));
    public string? Title { get; }
    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);
    /// <summary>Zeilen, vorbereitet: Bindestrich-Aufzählungen erkennen (einrücken).</summary>
    public List<PatchLineVm> Lines { get; }
}

/// <summary>Eine Zeile im Patch: nach einem Bindestrich (z.B. "- Mehr Gegner") wird eingerückt dargestellt.</summary>
public sealed class PatchLineVm
{
    public PatchLineVm(string line)
    {
        var t = line.Trim();
        IsBullet = t.StartsWith("- ") || t.StartsWith("* ") || t.StartsWith("• ");
        // This drops the marker and its space, so "-   Mehr Gegner" becomes "Mehr Gegner". A line
        // like "-Mehr", with no space, stays plain text.
        Text = IsBullet ? t[2..].Trim() : t;
    }

    public string Text { get; }
    public bool IsBullet { get; }
}
