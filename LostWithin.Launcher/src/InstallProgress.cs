namespace LostWithin.Launcher;

// Fortschritt einer Installation: geladene und gesamte Bytes, Übertragungsrate und aktuelle Phase.
public sealed record InstallProgress(long DoneBytes, long TotalBytes, double BytesPerSecond, string Phase);
