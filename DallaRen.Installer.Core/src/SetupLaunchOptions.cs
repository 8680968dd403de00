/*
 * Parses the setup switches a maintenance parent passes into a validated record, and rebuilds them
 * for a relaunch. Parse keeps only arguments with one of the known prefixes. It rejects duplicates
 * and malformed values with an ArgumentException and records whether any switch appeared.
 * MaintenanceArguments turns the record back into switches only when one did.
 */
namespace DallaRen.Installer;

/// Inputs from an elevated maintenance parent to this visible setup process.
public sealed record SetupLaunchOptions(
    string? SessionId = null, string Channel = "stable",
    string OfflineDirectory = "", string? ReadyToken = null, bool HasContext = false,
    string? ResumeId = null, string? UpdatedTo = null)
{
    const string SessionPrefix = "--setup-session=";
    const string ChannelPrefix = "--setup-channel=";
    const string OfflineDirectoryPrefix = "--setup-offline-directory=";
    const string ReadyPrefix = "--setup-ready=";
    const string ResumePrefix = "--setup-resume=";
    const string UpdatedPrefix = "--setup-updated=";

    /// <summary>
    /// IsSetupArgument and Parse both read this list, so a new switch needs its prefix here or
    /// Parse ignores it.
    /// </summary>
    static readonly string[] Prefixes =
    [SessionPrefix, ChannelPrefix, OfflineDirectoryPrefix, ReadyPrefix, ResumePrefix, UpdatedPrefix];
    public static bool IsSetupArgument(string value) =>
        Prefixes.Any(p => value.StartsWith(p, StringComparison.Ordinal));

    public static SetupLaunchOptions Parse(IEnumerable<string> arguments)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var argument in arguments.Where(IsSetupArgument))
        {
            // Every prefix ends in '=', so the key is the prefix without that sign:
            // "--setup-channel=beta" stores beta under "--setup-channel", and a repeated switch
            // makes TryAdd fail.
            var cut = argument.IndexOf('=');
            if (!values.TryAdd(argument[..cut], argument[(cut + 1)..]))
                throw new ArgumentException("installerInvalidOptions");
        }
        // Trimming the last character of the prefix drops its '=' so the lookup matches the stored
        // key.
        var id = values.GetValueOrDefault(SessionPrefix[..^1]);
        var ready = values.GetValueOrDefault(ReadyPrefix[..^1]);
        var resume = values.GetValueOrDefault(ResumePrefix[..^1]);
        var updated = values.GetValueOrDefault(UpdatedPrefix[..^1]);
        var channel = values.GetValueOrDefault(ChannelPrefix[..^1], UpdateChannelPolicy.Stable);
        var offline = values.GetValueOrDefault(OfflineDirectoryPrefix[..^1], "");
        // && binds tighter than ||, so each clause stands alone. The three ids must be 32 hex
        // digits with no hyphens, and an updated revision is refused when a resume id is also
        // present.
        if (id is not null && !Guid.TryParseExact(id, "N", out _) ||
            ready is not null && !Guid.TryParseExact(ready, "N", out _) ||
            resume is not null && !Guid.TryParseExact(resume, "N", out _) ||
            (updated is not null &&
                (resume is not null || !MaintenanceSelfUpdatePolicy.IsRevision(updated))) ||
            !ReleaseTierPolicy.IsChannel(channel))
            throw new ArgumentException("installerInvalidOptions");
        // An offline directory must be an absolute local path; a relative path, one starting with
        // two backslashes or one containing a quote is refused.
        if (offline.Length > 0 && (!Path.IsPathFullyQualified(offline) ||
            offline.StartsWith(@"\\", StringComparison.Ordinal) || offline.Contains('"')))
            throw new ArgumentException("installerInvalidPath");
        return new SetupLaunchOptions(id, channel, offline, ready, values.Count > 0,
            resume, updated);
    }

    /// The tier travels in every relaunch, not only a self-update one, so a parent
    /// elevating the setup window inside an audition cannot resolve the candidate
    /// build to the stable line (SETUP-37).
    public string[] MaintenanceArguments()
    {
        // Without any parsed switch nothing is forwarded, not even the channel; ReadyToken is
        // never forwarded.
        if (!HasContext) return [];
        var arguments = new List<string> { ChannelPrefix + Channel };
        if (SessionId is not null) arguments.Add(SessionPrefix + SessionId);
        if (OfflineDirectory.Length > 0) arguments.Add(OfflineDirectoryPrefix + OfflineDirectory);
        if (ResumeId is not null) arguments.Add(ResumePrefix + ResumeId);
        if (UpdatedTo is not null) arguments.Add(UpdatedPrefix + UpdatedTo);
        return [.. arguments];
    }
}
