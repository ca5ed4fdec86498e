using System.Globalization;
using System.IO;
using LostWithin.Shared;

namespace LostWithin.Launcher;

/// <summary>Texts of the launcher in German and English; the tables are Lang/de.json and Lang/en.json.</summary>
public sealed class Loc
{
    // Declared before I, so the tables exist when the constructor picks a language.
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new()
    {
        ["de"] = LoadTable("de"),
        ["en"] = LoadTable("en"),
    };

    public static Loc I { get; } = new();

    private Loc() => SetLanguage(null);

    public string Lang { get; private set; } = "en";
    public CultureInfo Culture { get; private set; } = CultureInfo.InvariantCulture;
    public event Action? Changed;

    /// <summary>Null or an unknown value follows the system: German on a German system, else English.</summary>
    public void SetLanguage(string? lang)
    {
        Lang = lang is not null && Tables.ContainsKey(lang) ? lang
            : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";
        Culture = CultureInfo.GetCultureInfo(Lang == "de" ? "de-DE" : "en-US");
        Changed?.Invoke();
    }

    /// <summary>A key the table lacks shows as itself, so a gap is seen rather than blank.</summary>
    public static string T(string key, params object[] args)
    {
        string text = Tables[I.Lang].GetValueOrDefault(key, key);
        return args.Length == 0 ? text : string.Format(I.Culture, text, args);
    }

    private static Dictionary<string, string> LoadTable(string lang)
    {
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"Lang.{lang}.json")!;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return Json.Deserialize<Dictionary<string, string>>(ms.ToArray())!;
    }
}
