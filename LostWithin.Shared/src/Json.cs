/*
 * Both directions share one JSON setup: camelCase names, indented output and omitted nulls. Byte
 * input loses a leading UTF-8 BOM before parsing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LostWithin.Shared;

public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private static ReadOnlySpan<byte> Utf8Bom => [0xEF, 0xBB, 0xBF];

    public static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    public static T? Deserialize<T>(byte[] data)
    {
        // Ein führendes UTF-8-BOM (EF BB BF) lehnt der JSON-Leser ab, darum wird es übersprungen.
        var span = new ReadOnlySpan<byte>(data);
        // Only one BOM is removed, so bytes EF BB BF 7B are parsed from 7B.
        if (span.StartsWith(Utf8Bom)) span = span[Utf8Bom.Length..];
        return JsonSerializer.Deserialize<T>(span, Options);
    }

    /// <summary>
    /// The text goes to the parser unchanged, with no BOM check.
    /// </summary>
    public static T? Deserialize<T>(string data) => JsonSerializer.Deserialize<T>(data, Options);
}
