using System.Windows;
using System.Windows.Media;
using LostWithin.Shared;

namespace LostWithin.Launcher;

// ViewModel der eigenen Meldungen im Reiter „Meine Meldungen": Status farbig,
// damit der Absender sieht, wie weit die Bearbeitung lief — und die
// Antwort vom zuständigen Team, sobald es eine gibt.
public sealed class MyReportVm
{
    public MyReportVm(MyBugReport r)
    {
        Title = r.Title;
        // German shows day-first dates, every other language year-first; a missing Created gives
        // an empty part, which the Where filter below drops.
        var created = r.Created is { } c ? c.LocalDateTime.ToString(Loc.I.Lang == "de" ? "dd.MM.yyyy HH:mm" : "yyyy-MM-dd HH:mm", Loc.I.Culture) : "";
        // Blank parts are left out, so there is never a dangling or doubled separator.
        Meta = string.Join("   ·   ", new[] { Loc.T("bug.cat." + r.Category), r.Where, created }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // A status not listed in BugLayout.Statuses shows the "new" text; the switch below
        // likewise gives any unlisted status NewBrush.
        StatusText = Loc.T((BugLayout.IsIdea(r.Kind) ? "idea.status." : "bug.status.") + (BugLayout.Statuses.Contains(r.Status) ? r.Status : "new"));
        StatusBrush = r.Status switch
        {
            "seen" => SeenBrush,
            "progress" => ProgressBrush,
            "done" => DoneBrush,
            "rejected" => RejectedBrush,
            _ => NewBrush,
        };
        // New brushes are needed because the shared status brushes are frozen and cannot take an
        // Opacity. The cast holds because every status brush comes from Frozen.
        Edge = new SolidColorBrush(((SolidColorBrush)StatusBrush).Color) { Opacity = 0.7 }; Edge.Freeze();
        PillBg = new SolidColorBrush(((SolidColorBrush)StatusBrush).Color) { Opacity = 0.12 }; PillBg.Freeze();
        Reply = r.Reply;
        // Without an Updated time the label carries no date.
        ReplyLabel = r.Updated is { } u ? Loc.T("bug.reply.at", u.LocalDateTime.ToString(Loc.I.Lang == "de" ? "dd.MM.yyyy" : "yyyy-MM-dd", Loc.I.Culture)) : Loc.T("bug.reply");
    }

    public string Title { get; }
    public string Meta { get; }
    public string StatusText { get; }
    public Brush StatusBrush { get; }              // Akzent: Pille/Text/Kante haben je Status eigene Deckkraft
    public Brush Edge { get; }
    public Brush PillBg { get; }
    public string? Reply { get; }
    public string ReplyLabel { get; }
    public bool HasReply => !string.IsNullOrWhiteSpace(Reply);

    // Gefrorene Brushes: unveränderlich und von allen Kacheln gemeinsam nutzbar.
    private static Brush Frozen(byte r, byte g, byte b) { var bs = new SolidColorBrush(Color.FromRgb(r, g, b)); bs.Freeze(); return bs; }
    private static readonly Brush NewBrush = Frozen(142, 136, 127);       // gedämpft
    private static readonly Brush SeenBrush = Frozen(218, 212, 200);      // Ton des Texts
    private static readonly Brush ProgressBrush = Frozen(224, 164, 58);   // bernstein
    private static readonly Brush DoneBrush = Frozen(0x7C, 0xD6, 0x8A);  // erledigt — grün
    private static readonly Brush RejectedBrush = Frozen(196, 22, 28);    // abgelehnt — rot
}
