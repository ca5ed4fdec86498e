namespace LostWithin.Shared;

/// <summary>Datenablage für Fehlerberichte.</summary>
public static class BugLayout
{
    /// <summary>
    /// Storage folder for entries; StatusName and ReportPath both point inside it.
    /// </summary>
    public const string Dir = "bugs";
    public const string StatusName = "bugs/status.json";
    public const string ScriptPath = "bugs/report.php";
    /// <summary>
    /// Same script as ScriptPath, but as a URL path with a leading slash rather than a relative
    /// storage path.
    /// </summary>
    public const string ScriptUrl = "/bugs/report.php";

    /// <summary>Art des Eintrags: Fehlerbericht oder Spielwunsch.</summary>
    public const string KindBug = "bug";
    /// <summary>
    /// Kind is compared exactly, so null, "bug" or any other value counts as a bug report.
    /// </summary>
    public const string KindIdea = "idea";

    /// <summary>Art eines Eintrags; nicht gesetzt = Fehlerbericht.</summary>
    public static bool IsIdea(string? kind) => kind == KindIdea;

    /// <summary>Datei eines Eintrags.</summary>
    public static string ReportPath(string id) => $"{Dir}/r-{id}.json";

    /// <summary>
    /// Stored category keys; display text comes from CategoryDe.
    /// </summary>
    public static readonly string[] Categories =
        ["gameplay", "graphics", "audio", "crash", "performance", "multiplayer", "ui", "other"];

    /// <summary>Kategorien für Spielwünsche (ohne technische Bugs).</summary>
    public static readonly string[] IdeaCategories =
        ["gameplay", "graphics", "audio", "multiplayer", "ui", "other"];

    /// <summary>Bearbeitungsstände, für Fehler und Wünsche gleich. Angezeigt wird je
    /// Eintrag mit <see cref="StatusDe"/> bzw. <see cref="IdeaStatusDe"/>.</summary>
    public static readonly string[] Statuses = ["new", "seen", "progress", "done", "rejected"];
    /// <summary>
    /// Unknown keys fall back to "Sonstiges", so stored values outside Categories still display.
    /// </summary>
    public static string CategoryDe(string c) => c switch
    {
        "gameplay" => "Gameplay",
        "graphics" => "Grafik",
        "audio" => "Sound",
        "crash" => "Absturz",
        "performance" => "Leistung / Ruckeln",
        "multiplayer" => "Mehrspieler / Lobby",
        "ui" => "Menü / Bedienung",
        _ => "Sonstiges"
    };

    /// <summary>Bearbeitungsstand eines Fehlerberichts.</summary>
    public static string StatusDe(string s) => s switch
    {
        "seen" => "Gesehen",
        "progress" => "In Arbeit",
        "done" => "Erledigt",
        "rejected" => "Abgelehnt",
        _ => "Neu"
    };

    /// <summary>Bearbeitungsstand eines Spielwunsches – hat einen eigenen Ablauf.</summary>
    public static string IdeaStatusDe(string s) => s switch
    {
        "seen" => "Gesehen",
        "progress" => "Geplant",
        "done" => "Umgesetzt",
        "rejected" => "Abgelehnt",
        _ => "Neu"
    };

    /// <summary>
    /// Any status other than "done" or "rejected", including unknown ones, counts as open.
    /// </summary>
    public static bool IsOpen(string s) => s is not ("done" or "rejected");
}

/// <summary>Bearbeitungsstände je Eintrags-ID. Liegt unter <see cref="BugLayout.StatusName"/>.</summary>
public sealed class BugStatusFile
{
    /// <summary>
    /// Keyed by entry ID, the same ID that names the entry file via ReportPath.
    /// </summary>
    public Dictionary<string, BugStatus> Reports { get; set; } = new();
}

public sealed class BugStatus
{
    /// <summary>
    /// Defaults to "new", which StatusDe and IdeaStatusDe show as "Neu", as they do any unknown
    /// value.
    /// </summary>
    public string Status { get; set; } = "new";
    public string? Reply { get; set; }
    public DateTimeOffset? Updated { get; set; }
}
