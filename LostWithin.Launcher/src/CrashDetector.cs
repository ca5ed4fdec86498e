using System.IO;

namespace LostWithin.Launcher;

/// <summary>Ergebnis der Absturzprüfung: gesammelter Log-Text, dessen Name und der Exit-Code.</summary>
public sealed record CrashInfo(string? LogText, string? LogName, int? ExitCode);

/// <summary>Crash-Melder des Launchers: erkennt einen abgestürzten Spiele-Lauf und sammelt die Logs
/// aus dem Saved-Ordner des Projekts unter %LOCALAPPDATA%.</summary>
public static class CrashDetector
{
    // UE-Projektname; dessen Saved-Ordner liegt unter %LOCALAPPDATA%.
    private const string ProjectName = "horror";
    // Obergrenze des gesammelten Log-Texts in Zeichen.
    private const int MaxLogChars = 280_000;

    private static string SavedDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProjectName, "Saved");

    /// <summary>3 bzw. ≥ 0xC0000000 (STATUS_* eines echten Absturzes) gelten als Absturz.</summary>
    public static bool IsCrashExitCode(int code) => code == 3 || (uint)code >= 0xC0000000u;

    /// <summary>Kein Crash: null. Sonst Log-Text, Log-Name und Exit-Code des Laufs.</summary>
    public static CrashInfo? Check(DateTime startedUtc, int? exitCode)
    {
        var crashDir = NewestCrashDir(startedUtc);
        // A run is a crash if a fresh crash folder exists or the exit code is a crash code. A null
        // exit code without a folder never counts.
        if (crashDir is null && (exitCode is not { } c || !IsCrashExitCode(c))) return null;
        var (logText, logName) = ReadLog(crashDir, startedUtc);
        return new CrashInfo(logText, logName, exitCode);
    }

    /// <summary>Neuester Unterordner von Saved\Crashes, angelegt seit dem Start dieses Laufs.</summary>
    private static string? NewestCrashDir(DateTime sinceUtc)
    {
        try
        {
            var dir = new DirectoryInfo(Path.Combine(SavedDir, "Crashes"));
            if (!dir.Exists) return null;
            // Folders created up to 5 s before the start still match: a start at 12:00:05 accepts
            // a folder from 12:00:00.
            return dir.EnumerateDirectories()
                .Where(d => d.CreationTimeUtc >= sinceUtc.AddSeconds(-5))
                .OrderByDescending(d => d.CreationTimeUtc).FirstOrDefault()?.FullName;
        }
        catch { return null; }
    }

    /// <summary>Logs des Crash-Ordners (.log/.xml/.runtime-xml/.txt), sonst der neueste passende
    /// Log aus Saved\Logs; zu langer Text wird auf sein Ende gekürzt.</summary>
    private static (string? Text, string? Name) ReadLog(string? crashDir, DateTime sinceUtc)
    {
        var sb = new System.Text.StringBuilder();
        string? name = null;
        // An I/O error keeps whatever text was appended before it.
        try
        {
            // OrderBy on a bool puts false first, so .log files come last. Tail truncation then
            // keeps the .log text.
            if (crashDir is not null)
                foreach (var path in Directory.EnumerateFiles(crashDir).OrderBy(f =>
                    f.EndsWith(".log", StringComparison.OrdinalIgnoreCase)))
                {
                    var ext = Path.GetExtension(path).ToLowerInvariant();
                    if (ext is not (".log" or ".xml" or ".runtime-xml" or ".txt")) continue;
                    // The name is the crash folder's, not that of a single file. A file that can't
                    // be read (locked, removed) skips only itself.
                    try { AppendFile(sb, path); name ??= Path.GetFileName(crashDir); } catch { }
                }
            // Saved\Logs is used only when the crash folder gave no text or none exists, as with
            // detection by exit code alone.
            if (sb.Length == 0)
            {
                var logs = new DirectoryInfo(Path.Combine(SavedDir, "Logs"));
                var newest = logs.Exists ? logs.EnumerateFiles("*.log")
                    .Where(f => f.LastWriteTimeUtc >= sinceUtc.AddSeconds(-5))
                    .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault() : null;
                if (newest is not null) { AppendFile(sb, newest.FullName); name = newest.Name; }
            }
        }
        catch { }
        if (sb.Length == 0) return (null, null);
        var text = sb.ToString();
        // The end is kept and "[…]\n" is prepended, so the result can be 4 characters longer than
        // MaxLogChars.
        if (text.Length > MaxLogChars) text = "[…]\n" + text[^MaxLogChars..];
        return (text, name);
    }

    private static void AppendFile(System.Text.StringBuilder sb, string path)
    {
        // The sharing flags let files still open or being deleted by the game be read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        if (fs.Length > MaxLogChars * 2L) fs.Seek(-(MaxLogChars * 2L), SeekOrigin.End);
        using var reader = new StreamReader(fs, System.Text.Encoding.UTF8, true);
        sb.Append("===== ").Append(Path.GetFileName(path)).Append(" =====\n");
        sb.Append(reader.ReadToEnd()).Append('\n');
    }
}
