namespace LostWithin.Launcher;

/// <summary>Globales Bandbreiten-Limit für die Launcher-Downloads: ein Token-Bucket über alle
/// Transferwege. `await` je gefülltem Lesepuffer — bei 0 (= unbegrenzt) kehrt ConsumeAsync sofort zurück.
/// Der Vorrat ist auf eine halbe Sekunde Volumen begrenzt.</summary>
public static class DownloadThrottle
{
    // Stufenliste des Einstellungen-Schalters (Wert in KB/s; 0 = unbegrenzt). Beschriftung in Format.
    public static readonly int[] Steps = [0, 20480, 10240, 5120, 2048, 1024, 512];
    private static long _limitBytes;        // 0 = aus
    private static double _tokens;          // aktueller Vorrat, Bytes
    private static long _lastTicks = Environment.TickCount64;
    private static readonly object Gate = new();

    public static int LimitKBps
    {
        get => (int)(Interlocked.Read(ref _limitBytes) / 1024);
        set
        {
            // KB/s becomes bytes/s, and negatives become 0 (off). Clearing tokens and timestamp
            // starts a new limit with an empty bucket instead of idle credit.
            var b = Math.Max(0, value) * 1024L;
            lock (Gate) { _limitBytes = b; _tokens = 0; _lastTicks = Environment.TickCount64; }
        }
    }

    /// <summary>Wartet so lange, bis das Transfer-Budget für <paramref name="bytes"/> gedeckt ist.
    /// Der Vorrat darf negativ werden (geliehenes Volumen) — die Schuld wird in Wartezeit abgetragen,
    /// die außerhalb des Locks (Delay) verstreicht.</summary>
    public static async ValueTask ConsumeAsync(int bytes, CancellationToken ct)
    {
        // This is a fast path without the lock; the limit is checked again inside it.
        if (bytes <= 0 || Interlocked.Read(ref _limitBytes) == 0) return;
        double wait;
        lock (Gate)
        {
            var limit = _limitBytes;
            if (limit == 0) return; // zwischenzeitlich ausgeschaltet → Resttransfer läuft ohne Limit weiter
            var now = Environment.TickCount64;
            // Refill is elapsed ms × limit / 1000, capped at half a second: at 1024 KB/s
            // (1,048,576 B/s) the cap is 524,288 bytes.
            _tokens = Math.Min(limit * 0.5, _tokens + (now - _lastTicks) * limit / 1000.0);
            _lastTicks = now;
            _tokens -= bytes;
            // Debt becomes milliseconds: −104,858 tokens at 1,048,576 B/s is 100 ms.
            wait = _tokens < 0 ? -_tokens * 1000.0 / limit : 0;
        }
        // Wartezeit je Aufruf auf 5 s gekappt; die Restschuld trägt der nächste Aufruf ab.
        if (wait >= 1) await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(wait, 5000)), ct);
    }

    /// <summary>
    /// 1536 gives "1.5 MB/s" and 20480 gives "20 MB/s"; the decimal separator follows the current
    /// culture.
    /// </summary>
    public static string Format(int kbps) => kbps switch
    {
        0 => Loc.T("limit.off"),
        >= 1024 => $"{kbps / 1024.0:0.#} MB/s",
        _ => $"{kbps} KB/s",
    };
}
