namespace DallaRen.Installer;

/// <summary>File-store bounds (FA-17).</summary>
public sealed record DiagnosticJournalLimits(
    long PartBytes,
    int Parts,
    long TailBytes,
    long DirectoryBytes,
    TimeSpan MaximumAge)
{
    /// <summary>Production limits: 8 MiB, three parts, 2 MiB tail, 64 MiB, 30 days.</summary>
    public static readonly DiagnosticJournalLimits Default = new(
        8L * 1024 * 1024, 3, 2L * 1024 * 1024, 64L * 1024 * 1024, TimeSpan.FromDays(30));
}
