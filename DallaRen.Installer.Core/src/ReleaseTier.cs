namespace DallaRen.Installer;

using System.Text.Json;

// The trust grade of the running release, as declared by its delivery profile.
public enum ReleaseTier
{
    // No development delivery profile is declared. Unknown or absent evidence
    // also resolves here.
    Official,

    // The delivery profile declares a development build.
    Development,
}

public static class ReleaseTierPolicy
{
    // Fixed display order of the channels the metadata knows.
    public static readonly string[] Channels = { "stable", "beta", "development", "nightly" };

    // The channels offered for selection; nightly is shown as development.
    public static readonly string[] PickerChannels = { "stable", "beta", "development" };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Stable" is not a channel.
    /// </summary>
    public static bool IsChannel(string name) => name is "stable" or "beta"
        or "development" or "nightly";

    public static bool IsDevelopmentChannel(string name) => name is "development" or "nightly";

    /// <summary>
    /// Nightly is folded into development, matching the picker list that omits it.
    /// </summary>
    public static string Canonical(string name) => name == "nightly" ? "development" : name;

    /// <summary>
    /// Both documents are read the same way, through their deliveryProfile field.
    /// </summary>
    public static ReleaseTier FromCapabilities(System.Text.Json.JsonElement capabilities) =>
        FromDeliveryProfile(capabilities);

    public static ReleaseTier FromPreparedResponse(System.Text.Json.JsonElement prepared) =>
        FromDeliveryProfile(prepared);

    private static ReleaseTier FromDeliveryProfile(System.Text.Json.JsonElement document)
    {
        // Only a string deliveryProfile equal to "development" gives Development. A missing
        // property, any other value or a non-object document gives Official.
        return document.ValueKind == System.Text.Json.JsonValueKind.Object
            && document.TryGetProperty("deliveryProfile", out var profile)
            && profile.ValueKind == System.Text.Json.JsonValueKind.String
            && profile.GetString() == "development"
                ? ReleaseTier.Development
                : ReleaseTier.Official;
    }

    // The one sentence the notice shows for each tier. Unified here (same reasoning as
    // ReleaseExplanation's reason text) so the console and any future display stay identical.
    public static string? NoticeKey(ReleaseTier tier) => tier == ReleaseTier.Development
        ? "installerDevelopmentNotice"
        : null;

    // The setup notice is shown only when there is a notice and the welcome state is set.
    public static bool ShowsSetupNotice(string? notice, bool welcomeState) =>
        notice is not null & welcomeState;

    // The badge marks development builds only; official builds get none.
    public static string? BadgeKey(ReleaseTier tier) => tier switch
    {
        ReleaseTier.Development => "installerDevelopmentBadge",
        _ => null,
    };
}
