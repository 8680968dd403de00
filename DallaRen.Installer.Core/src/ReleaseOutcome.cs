namespace DallaRen.Installer;

// A release result that is remembered for one catalog, action and module
// selection, so the same outcome is not presented as a failure again.
public sealed record ReleaseOutcome(string Key, string Code)
{
    public const string NoChangesCode = "NO_CHANGES";

    /// <summary>
    /// Modules are sorted ordinally, so the selection order does not change the key: ("c",
    /// "install", ["b", "a"]) gives "c|install|a,b".
    /// </summary>
    public static string KeyOf(string catalogKey, string action, IEnumerable<string> modules) =>
        catalogKey + "|" + action + "|" + string.Join(",", modules.Order(StringComparer.Ordinal));

    /// <summary>
    /// Only these three codes are remembered; every other code gives null.
    /// </summary>
    public static ReleaseOutcome? Of(string key, string code) =>
        code is "STABLE_CHANNEL_UNPUBLISHED" or "NEWER_BUILD_INSTALLED" or NoChangesCode
            ? new ReleaseOutcome(key, code)
            : null;

    public static ReleaseOutcome? Applying(ReleaseOutcome? outcome, string key) =>
        outcome is null || !string.Equals(outcome.Key, key, StringComparison.Ordinal)
            ? null
            : outcome;

    /// <summary>
    /// The default covers NO_CHANGES, the only other code Of creates.
    /// </summary>
    public string TitleKey => Code switch
    {
        "STABLE_CHANNEL_UNPUBLISHED" => "installerChannelStableUnpublishedTitle",
        "NEWER_BUILD_INSTALLED" => "installerChannelNewerInstalledTitle",
        _ => "installerWorkflowNoChanges",
    };
}
