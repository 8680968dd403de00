using System.Text.RegularExpressions;

namespace DallaRen.Installer;

/// <summary>
/// The failure a maintenance installer (this program run as a bundle) mirrored into its log as
/// "DallaRen BA: phase=Failed key=... code=...": the last one wins.
/// </summary>
public sealed partial record ManagedInstallError(ManagedInstallError.Failure Code)
{
    public sealed record Failure(string MessageKey, string Value);

    public static ManagedInstallError? FromLog(string? log) =>
        log is not null && Mirrored().Matches(log).LastOrDefault() is { } match
            ? new ManagedInstallError(new Failure(match.Groups[1].Value, match.Groups[2].Value)) : null;

    [GeneratedRegex(@"DallaRen BA: phase=(?:Failed|Error) key=(installer[A-Za-z0-9]{1,80}) code=([A-Z][A-Z0-9_]{1,95})", RegexOptions.CultureInvariant)]
    private static partial Regex Mirrored();
}
