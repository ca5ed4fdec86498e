namespace LostWithin.Shared;

/// <summary>
/// Ein Eintrag, den der Launcher an den Server schickt: ein <b>Fehlerbericht</b> oder ein <b>Spielwunsch</b>.
/// Beide tragen dieselben Bearbeitungszustände (s. <see cref="BugLayout"/>).
/// </summary>
public sealed class BugReport
{
    /// <summary>Art des Eintrags: technischer Fehler oder Wunsch für das Spiel.</summary>
    public string? Kind { get; set; }
    /// <summary>
    /// Also names the stored file through BugLayout.ReportPath.
    /// </summary>
    public string Id { get; set; } = "";
    public string Machine { get; set; } = "";
    public DateTimeOffset Created { get; set; }
    public string? KeyHash { get; set; }

    /// <summary>
    /// Defaults to "other"; any value CategoryDe does not know displays as "Sonstiges".
    /// </summary>
    public string Category { get; set; } = "other";
    /// <summary>Wo im Spiel, vom Melder angegeben.</summary>
    public string Where { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>Beschreibung des Fehlers bzw. Spielwunsches.</summary>
    public string Text { get; set; } = "";

    public string? LauncherVersion { get; set; }
    /// <summary>Spielversion.</summary>
    public string? GameVersion { get; set; }
    public string? Os { get; set; }
    public string? Lang { get; set; }

    /// <summary>Bildschirmfoto als Base64, falls mitgeschickt.</summary>
    public string? Image { get; set; }
    /// <summary>Auszug aus dem Spiel-Log.</summary>
    public string? Log { get; set; }
    /// <summary>Herkunft des Logs.</summary>
    public string? LogName { get; set; }
    /// <summary>Bericht nach einem Absturz.</summary>
    public bool Crash { get; set; }
}

/// <summary>Ein eigener Eintrag mit seinem Bearbeitungsstand.</summary>
public sealed class MyBugReport
{
    /// <summary>
    /// Mirrors the listed BugReport fields plus the BugStatus fields; as there, a null Kind means a
    /// bug report.
    /// </summary>
    public string? Kind { get; set; }
    public string Id { get; set; } = "";
    public DateTimeOffset? Created { get; set; }
    public string Category { get; set; } = "other";
    public string Where { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// Defaults to "new", the same as BugStatus.
    /// </summary>
    public string Status { get; set; } = "new";
    public string? Reply { get; set; }
    public DateTimeOffset? Updated { get; set; }
}
