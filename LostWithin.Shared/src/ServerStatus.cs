namespace LostWithin.Shared;

/// <summary>
/// Wartungsstatus eines Servers. Liegt unter <see cref="ServerLayout.StatusName"/>.
/// </summary>
public sealed class ServerStatus
{
    /// <summary>Server geschlossen (Wartung).</summary>
    public bool Maintenance { get; set; }
    /// <summary>Hinweis anstelle des Standards; leer/<c>null</c> nimmt den Standardtext.</summary>
    public string? Message { get; set; }
    /// <summary>Englische Fassung von <see cref="Message"/>.</summary>
    public string? MessageEn { get; set; }
    /// <summary>
    /// Start of the maintenance, if known; the shared JSON options leave a null value out.
    /// </summary>
    public DateTimeOffset? Since { get; set; }

    /// <summary>Server lässt nur Spieler mit <c>LW-…</c>-Key herein.</summary>
    public bool RequireKey { get; set; }
}
