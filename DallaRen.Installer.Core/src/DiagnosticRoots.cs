namespace DallaRen.Installer;

/// <summary>File-system roots every diagnostic touches. Production code reads the process
/// environment; tests substitute a temporary tree. Keeping them one value is what keeps
/// the export path-free: every root is relative to these.</summary>
public sealed record DiagnosticRoots(string LocalAppData, string Temp, string ProgramData)
{
    /// <summary>
    /// GetTempPath ends in a separator; Expand trims trailing separators from each root so
    /// "%TEMP%/x" does not double it.
    /// </summary>
    public static DiagnosticRoots Current => new(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Path.GetTempPath(),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

    public string Maintenance => Path.Combine(LocalAppData, "DallaRen", "Maintenance");

    public string Diagnostics => Path.Combine(Maintenance, "diagnostics");

    /// <summary>
    /// Nested inside Diagnostics, so anything walking or clearing that root also covers the
    /// journal.
    /// </summary>
    public string Journal => Path.Combine(Diagnostics, "journal");

    /// <summary>
    /// A sibling of Diagnostics, not a child, so walking the diagnostics tree never reaches it.
    /// </summary>
    public string Distribution => Path.Combine(Maintenance, "distribution");

    /// <summary>
    /// Unlike the other roots this sits under machine-wide ProgramData, not per-user LocalAppData,
    /// so every user on the machine shares it.
    /// </summary>
    public string PlatformLogs => Path.Combine(ProgramData, "DallaRen", "Maintenance", "Logs");

    /// <summary>Where an export is assembled before publication. It never contains a zip.</summary>
    public string Staging => StagingOf(Diagnostics);

    /// <summary>The staging directory for one diagnostics root — shared by the export and
    /// the store-wide cleanup so both agree on what "stray" means.</summary>
    public static string StagingOf(string diagnostics) =>
        Path.Combine(diagnostics, "exports", ".partial");

    /// <summary>Policy arrives already normalized from the wire contract (forward slashes,
    /// no drive letter); the root substitution happens here, against this machine's actual
    /// roots — that is what makes the export portable.</summary>
    public string Expand(string normalized) =>
        normalized.Replace("%TEMP%", Temp.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                  .Replace("%LOCALAPPDATA%", LocalAppData.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                  .Replace("%PROGRAMDATA%", ProgramData.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
}

/// <summary>One file that will go into the archive. <paramref name="Root"/> anchors the
/// junction containment re-check at copy time; <paramref name="EntryName"/> is already
/// canonical, the durable record name.</summary>
public sealed record DiagnosticFile(
    string Root,
    string FullPath,
    string EntryName,
    DiagnosticFormat Format,
    long Length,
    DateTime LastWriteUtc,
    bool TailOnly = false);

/// <summary>
/// A file left out of the archive; Reason records why, alongside the chosen files.
/// </summary>
public sealed record DiagnosticSkip(string Source, string Reason);

/// <summary>One policy entry once traversed: the files that qualified, the ones that
/// did not, and why. Cap is the byte allowance enumeration actually applied.</summary>
public sealed record DiagnosticSourceGroup(
    int Priority,
    string Name,
    long Cap,
    IReadOnlyList<DiagnosticFile> Files,
    IReadOnlyList<DiagnosticSkip> Skipped);
