namespace LostWithin.Shared;

/// <summary>Server-seitige Keys-Liste · liegt unter <see cref="ServerLayout.KeysName"/>.</summary>
public sealed class KeyList
{
    public List<KeyEntry> Keys { get; set; } = [];
}

/// <summary>
/// Ein Key in der Liste. Nur der Hash des Keys liegt dort, der Rohwert ist auf dem Server nicht lesbar.
/// Widerruf ist weich (<see cref="Revoked"/>): die Zeile bleibt.
/// </summary>
public sealed class KeyEntry
{
    /// <summary>
    /// AccessKeys.NewId gives 8 lowercase hex characters from 4 random bytes.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// AccessKeys.Hash of the normalized key. The "LostWithin:" prefix is part of the hashed input,
    /// so changing it invalidates every stored hash.
    /// </summary>
    public string Hash { get; set; } = "";
    /// <summary>Bezeichnung für den Admin.</summary>
    public string? Name { get; set; }
    public DateTimeOffset Created { get; set; }
    /// <summary>
    /// Revoked and Deleted are independent flags; neither removes the row from Keys.
    /// </summary>
    public bool Revoked { get; set; }
    /// <summary>Aus der Ansicht entfernt; die Zeile bleibt.</summary>
    public bool Deleted { get; set; }
}

/// <summary>Format und Hash von Zugangsschlüsseln.</summary>
public static class AccessKeys
{
    /// <summary>
    /// 30 characters; 15 of them give 30^15 ≈ 1.4 × 10^22 possible keys.
    /// </summary>
    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTVWXYZ"; // ohne 0/O/1/I/L

    /// <summary>Key für einen neuen Zugang, z. B. <c>LW-KM7QP-9XRTB-HWZNQ</c>.</summary>
    public static string Generate()
    {
        Span<char> body = stackalloc char[15];
        for (int i = 0; i < body.Length; i++)
            body[i] = Alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return $"LW-{new string(body[..5])}-{new string(body[5..10])}-{new string(body[10..])}";
    }

    /// <summary>Eingabe auf den reinen Schlüssel zurückführen: nur Buchstaben und Ziffern, groß, ohne „LW“-Vorsatz.</summary>
    public static string Normalize(string key)
    {
        string k = new(key.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Example: "lw-km7qp-9xrtb-hwznq" becomes "LWKM7QP9XRTBHWZNQ" (17 characters), then
        // "KM7QP9XRTBHWZNQ". A generated body never starts with "LW" because the alphabet has no
        // L.
        if (k.StartsWith("LW") && k.Length == 17) k = k[2..];
        // Verwechselbare Zeichen vereinheitlichen – Alphabet enthält weder O noch I noch L.
        return k.Replace('O', '0').Replace('I', '1').Replace('L', '1');
    }

    /// <summary>
    /// Hash für die Schlüsselliste. Es liegt kein geheimer Schlüssel zugrunde – die Keys sind zufällig; der
    /// Hash dient nur dazu, dass die <c>keys.json</c> den Key nicht im Klartext zeigt.
    /// </summary>
    public static string Hash(string key) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("LostWithin:" + Normalize(key))));

    /// <summary>
    /// Gültigkeit offline prüfen: eine falsche Länge fällt auf, ohne dass der Server gefragt wird.
    /// </summary>
    public static bool LooksValid(string key) => Normalize(key).Length == 15;

    /// <summary>Kurze zufällige ID eines Schlüssels in der Liste.</summary>
    public static string NewId() => Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));
}
