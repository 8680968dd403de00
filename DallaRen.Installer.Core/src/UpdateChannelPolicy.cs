using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>
/// Shared decisions for the distribution channel used by installation and maintenance.
/// </summary>
public static class UpdateChannelPolicy
{
    public const string Stable = "stable";
    public const string Beta = "beta";
    /// <summary>
    /// These must equal Stable and Beta, since on official builds Initial keeps a request only when
    /// it appears here.
    /// </summary>
    static readonly string[] OfficialChoices = { "stable", "beta" };

    /// <summary>Notice codes for channel diagnostics.</summary>
    public const string StableUnpublishedCode = "STABLE_CHANNEL_UNPUBLISHED";
    public const string NewerBuildCode = "NEWER_BUILD_INSTALLED";

    /// <summary>Picker contents for the product in hand: official builds offer Stable and Beta;
    /// developer builds show the full picker list.</summary>
    public static string[] Choices(ReleaseTier tier) => tier == ReleaseTier.Development
        ? ReleaseTierPolicy.PickerChannels
        : OfficialChoices;

    /// <summary>A recognized request that the tier offers is kept; anything else opens on Stable,
    /// which falls back to Beta when Stable is not available.</summary>
    public static string Initial(string requested, ReleaseTier tier, bool stableAvailable = true)
    {
        string candidate = ReleaseTierPolicy.IsChannel(requested) ? ReleaseTierPolicy.Canonical(requested) : Stable;
        if (!Choices(tier).Contains(candidate, StringComparer.Ordinal)) candidate = Stable;
        // With Stable unavailable this never returns Stable. A development channel requested on an
        // official build becomes Stable on the line above and then Beta here.
        return candidate == Stable && !stableAvailable ? Beta : candidate;
    }

    /// <summary>
    /// The match is exact and ordinal, so anything other than Stable or Beta gets the development
    /// label, including unknown, empty or differently cased names.
    /// </summary>
    public static string LabelKey(string channel) => channel switch
    {
        Stable => "installerChannelStable",
        Beta => "installerChannelBeta",
        _ => "installerChannelDevelopment",
    };

    /// <summary>
    /// Only Stable is relabeled when it is unavailable; other channels keep their usual key.
    /// </summary>
    public static string SetupLabelKey(string channel, bool stableAvailable) =>
        channel != Stable || stableAvailable
            ? LabelKey(channel)
            : "installerChannelStableUnavailable";

    /// <summary>Setup offers the choice only without an offline collection and only when the
    /// channel is Stable or Beta.</summary>
    public static bool SetupOffersChoice(SetupLaunchOptions setup) =>
        setup.OfflineDirectory.Length == 0 &&
        setup.Channel is Stable or Beta;

    /// <summary>Only an unqualified launcher relay may restore this choice. A launcher that also passed
    /// any source authority at all has been explicitly about the other source's supply, which must win
    /// over a remembered preference.</summary>
    public static SetupLaunchOptions SetupInitial(SetupLaunchOptions parsed, bool explicitSource, string remembered) =>
        !explicitSource && parsed.OfflineDirectory.Length == 0 && remembered is Stable or Beta
            ? parsed with { Channel = remembered }
            : parsed;

    /// <summary>True only when a resolution on Stable refused because the channel is unavailable.</summary>
    public static bool StableUnpublished(string channel, string code) =>
        channel == Stable && code == "CHANNEL_UNAVAILABLE";

    /// <summary>The explicit remedy after a refusal, or null when it is not the unpublished-Stable case.</summary>
    public static SetupChannelChoice AfterRefusal(SetupChannelChoice choice, string code) =>
        StableUnpublished(choice.Selected, code) ? new SetupChannelChoice(Beta, false) : null;

    /// <summary>The choice after the graphical probe's own discovery disagreed with the resolver.</summary>
    public static SetupChannelChoice AfterProbe(
        SetupChannelChoice choice,
        bool stablePublished,
        bool userChose,
        bool preparing
    ) => stablePublished || userChose || preparing || choice.Selected != Stable
        ? null
        : new SetupChannelChoice(Initial(choice.Selected, ReleaseTier.Official, false), false);

    /// <summary>True when a resolution without a plan rejected a recommended stack with a
    /// DOWNGRADE_FORBIDDEN violation.</summary>
    public static bool NewerBuildInstalled(
        JsonElement resolution,
        IEnumerable<string> recommendedStackIds)
    {
        // A resolution that carries a plan succeeded, so any rejections it lists are ignored.
        // Non-object input, or a rejected value that is missing or not an array, also gives false.
        if (resolution.ValueKind != JsonValueKind.Object
            || resolution.TryGetProperty("plan", out _)
            || !resolution.TryGetProperty("rejected", out var rejected)
            || rejected.ValueKind != JsonValueKind.Array) return false;
        // Empty ids are dropped, so a rejection with an empty stackId never counts as recommended.
        var recommended = recommendedStackIds.Where(id => id.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        return rejected.EnumerateArray().Any(rejection =>
            recommended.Contains(MaintenancePresentation.Text(rejection, "stackId"))
            && rejection.TryGetProperty("violations", out var violations)
            && violations.ValueKind == JsonValueKind.Array
            && violations.EnumerateArray().Any(violation =>
                MaintenancePresentation.Text(violation, "code") == "DOWNGRADE_FORBIDDEN"));
    }

    /// <summary>For the DOWNGRADE_FORBIDDEN violations of rejected recommended stacks: whether any came
    /// from the installed receipt, and the subjects named by the others.</summary>
    public static (bool Found, IReadOnlySet<string> Components) NewerComponents(
        JsonElement resolution,
        IEnumerable<string> recommendedStackIds)
    {
        var components = new HashSet<string>(StringComparer.Ordinal);
        var found = false;
        // This is the same gate as in NewerBuildInstalled, so both report nothing for the same
        // resolutions. An early exit still returns the empty set.
        if (resolution.ValueKind != JsonValueKind.Object
            || resolution.TryGetProperty("plan", out _)
            || !resolution.TryGetProperty("rejected", out var rejected)
            || rejected.ValueKind != JsonValueKind.Array) return (false, components);
        var recommended = recommendedStackIds.Where(id => id.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var rejection in rejected.EnumerateArray())
        {
            // Non-object rejections are skipped rather than read, and only recommended stacks
            // count.
            if (rejection.ValueKind != JsonValueKind.Object
                || !recommended.Contains(MaintenancePresentation.Text(rejection, "stackId"))
                || !rejection.TryGetProperty("violations", out var violations)
                || violations.ValueKind != JsonValueKind.Array) continue;
            foreach (var violation in violations.EnumerateArray())
            {
                if (violation.ValueKind != JsonValueKind.Object
                    || MaintenancePresentation.Text(violation, "code") != "DOWNGRADE_FORBIDDEN") continue;
                // A violation from the installed receipt only sets the flag, and its subject is
                // never collected.
                if (MaintenancePresentation.Text(violation, "constraintSource") == "installed-receipt")
                {
                    found = true;
                    continue;
                }
                var subject = MaintenancePresentation.Text(violation, "subject");
                // Empty subjects are skipped, and the ordinal set keeps one entry per subject
                // across all stacks.
                if (subject is { Length: > 0 }) components.Add(subject);
            }
        }
        return (found, components);
    }

    /// <summary>The hint key for one channel: Stable has its own wording, every other channel
    /// the generic one.</summary>
    public static string NewerBuildKey(string channel) => channel == Stable
        ? "installerChannelNewerInstalled"
        : "installerChannelNewerInstalledGeneric";

    /// <summary>Notice title and hint keys for a notice code, or null when there is nothing to report.
    /// Shared so neither Setup nor the maintenance menu can drift from the other's wording.</summary>
    public static (string Title, string Hint)? Notice(string code, string channel) => code switch
    {
        StableUnpublishedCode => ("installerChannelStableUnpublishedTitle", "installerChannelStableUnpublishedHint"),
        NewerBuildCode => ("installerChannelNewerInstalledTitle", NewerBuildKey(channel)),
        _ => null,
    };

    /// <summary>The one offered remedy for a notice, or null for a code with no action of its own.</summary>
    public static (string KeyOrLiteral, string Channel)? NoticeAction(string code, string channel) => code switch
    {
        StableUnpublishedCode when channel == Stable => ("installerChannelUseBeta", Beta),
        NewerBuildCode when channel == Stable => ("installerChannelBackToBeta", Beta),
        _ => null,
    };
}

/// <summary>
/// The selected publication channel together with whether the Stable channel is available.
/// </summary>
public sealed record SetupChannelChoice(string Selected, bool StableAvailable)
{
    /// <summary>Beta can always be chosen; Stable only when it is available.</summary>
    public bool CanChoose(string channel) => channel == UpdateChannelPolicy.Beta ||
        (channel == UpdateChannelPolicy.Stable && StableAvailable);

    /// <summary>Beta stands in for a Stable that was not available, so a failure may be the network's.</summary>
    public bool WasFallback => !StableAvailable && Selected == UpdateChannelPolicy.Beta;
}

/// <summary>One completed read-only update check: the outcome, the resolved channel, the version to
/// show, the tool offer, the servers with newer modules, a diagnostic code and the catalog facts.</summary>
public sealed record UpdateCheckResult(
    UpdateCheckOutcome Outcome,
    string Channel,
    string Version = "",
    MaintenanceUpdateOffer Offer = null,
    IReadOnlyList<EnvironmentEntry> Servers = null,
    string Code = "",
    UpdateFacts Facts = null);

/// <summary>Pure interpretation of one already-downloaded catalog answer. It performs no I/O: it only
/// maps one complete answer to a display outcome.</summary>
public static class UpdateCheckPolicy
{
    public const string DevelopmentCode = "UPDATE_CHECK_DEVELOPMENT";
    public const string OfflineCode = "UPDATE_CHECK_OFFLINE";
    public const string InvalidAnswerCode = "CHANNEL_ANSWER_INVALID";
    public const string ReadFailedCode = "CHANNEL_READ_FAILED";

    /// <summary>The refusal that ends a check before any catalog is read, or null when the source can be read
    /// at all. A developer build, a development channel source and an offline collection each have no
    /// channel to read.</summary>
    public static string NoChannelCode(ReleaseTier tier, SetupLaunchOptions source) =>
        tier == ReleaseTier.Development || ReleaseTierPolicy.IsDevelopmentChannel(source.Channel)
            ? DevelopmentCode
            : source.OfflineDirectory.Length > 0 ? OfflineCode : null;

    /// <summary>Classify a complete catalog answer without reading host and package state again.</summary>
    public static UpdateCheckResult Decide(
        ReleaseTier tier,
        SetupLaunchOptions source,
        JsonElement? answer,
        string failureCode,
        NativeInstallationSnapshot native,
        IReadOnlyList<EnvironmentEntry> entries,
        string installedProduct,
        string toolVersion,
        DateTimeOffset now)
    {
        // The channel is canonicalized first so every result, refusals included, carries the
        // canonical channel.
        var channel = ReleaseTierPolicy.Canonical(source.Channel);
        // The refusal comes before the answer is examined, and a development build or channel
        // takes precedence over an offline collection.
        if (NoChannelCode(tier, source) is { } refusal)
            return new UpdateCheckResult(UpdateCheckOutcome.NoChannel, channel, Code: refusal);
        // A missing or non-object answer is a read failure. failureCode must not be null, and an
        // empty one falls back to ReadFailedCode.
        if (answer is not { ValueKind: JsonValueKind.Object })
            return Unreadable(channel, failureCode.Length > 0 ? failureCode : ReadFailedCode);
        // An answer for any channel other than the canonical requested one is rejected as invalid
        // instead of being read as that channel's data.
        if (!answer.Value.TryGetProperty("maintenanceTool", out var tool)
            || tool.ValueKind != JsonValueKind.Object
            || MaintenancePresentation.Text(tool, "channel") != channel)
            return Unreadable(channel, InvalidAnswerCode);
        var facts = UpdateHintPolicy.FromCatalog(answer.Value, channel, now);
        var version = ProductVersion(answer.Value);
        // Only a JSON true counts; a string or number does not force an update.
        var required = answer.Value.TryGetProperty("updateRequired", out var requirement) &&
            requirement.ValueKind == JsonValueKind.True;
        // A missing or null update means there is no tool offer.
        var hasTool = tool.TryGetProperty("update", out var toolElement) &&
            toolElement.ValueKind != JsonValueKind.Null;
        var toolOffer = hasTool ? MaintenanceUpdateOffer.FromUpdate(toolElement) : null;
        // An update that is present but fails to parse, names another channel or disagrees with
        // the tool's installedRevision invalidates the whole answer rather than being ignored.
        if (hasTool && (toolOffer is null || toolOffer.Channel != channel ||
            toolOffer.InstalledRevision != MaintenancePresentation.Text(tool, "installedRevision")))
            return Unreadable(channel, InvalidAnswerCode);
        // Outcomes are checked in a fixed priority and only one is reported, so a tool update
        // hides required, client and server updates. When the catalog yields no product version,
        // the offered revision is shown instead.
        if (toolOffer is not null)
            return new UpdateCheckResult(
                UpdateCheckOutcome.ToolUpdate,
                channel,
                version.Length > 0 ? version : toolOffer.OfferedRevision,
                toolOffer,
                Facts: facts);
        var toolNeeded = MaintenancePresentation.Text(tool, "offeredRevision");
        // The updateRequired flag forces this outcome. Otherwise it applies only when the tool has
        // no offeredRevision yet the catalog's installer version is newer than toolVersion.
        if (required || (toolNeeded.Length == 0 && SemanticVersion.IsNewer(facts.Installer, toolVersion)))
            return new UpdateCheckResult(
                UpdateCheckOutcome.ToolUpdateRequired,
                channel,
                version,
                Code: "INSTALLER_UPDATE_REQUIRED",
                Facts: facts);
        // A snapshot with an error code is never compared, so failed detection cannot report a
        // client update.
        if (native.ErrorCode.Length == 0 && ClientOlder(native, answer.Value))
            return new UpdateCheckResult(UpdateCheckOutcome.ClientUpdate, channel, version, Facts: facts);
        // Every entry with newer modules is collected, not only the first.
        var updates = entries.Where(entry => UpdateHintPolicy.ModulesNewer(facts, entry)).ToArray();
        if (updates.Length > 0)
            return new UpdateCheckResult(
                UpdateCheckOutcome.ServerUpdate,
                channel,
                version,
                Servers: updates,
                Facts: facts);
        // This shows the installed product, falling back to the tool's installedRevision when that
        // is empty.
        return new UpdateCheckResult(
            UpdateCheckOutcome.Current,
            channel,
            installedProduct.Length > 0 ? installedProduct : MaintenancePresentation.Text(tool, "installedRevision"),
            Facts: facts);
    }

    public static bool ClientOlder(NativeInstallationSnapshot native, JsonElement answer)
    {
        if (!answer.TryGetProperty("windowsPackages", out var packages) || packages.ValueKind != JsonValueKind.Object)
            return false;
        // The client and the device service are both checked, and either one being older is
        // enough.
        foreach (var id in new[] { ComponentIdentities.Client, ComponentIdentities.DeviceService })
        {
            var installed = ComponentIdentities.Select(native, id);
            // Only installed components are compared, and both versions must parse as
            // System.Version, so a version carrying a suffix such as a pre-release tag never
            // reports an update. System.Version ranks 1.4.0 above 1.4, so an offered 1.4.0 over an
            // installed 1.4 counts as newer.
            if (installed.Installed && packages.TryGetProperty(id.CatalogId, out var offered) &&
                offered.ValueKind == JsonValueKind.String &&
                Version.TryParse(installed.ServicingVersion, out var current) &&
                Version.TryParse(offered.GetString(), out var next) && next > current) return true;
        }
        return false;
    }

    public static string ProductVersion(JsonElement answer)
    {
        // Both stack records and components must be present; the recommended linux/amd64 release
        // is then tried under each host profile in turn.
        if (!answer.TryGetProperty("stacks", out _) || !answer.TryGetProperty("components", out _)) return "";
        // true is tried first, so the preferred profile's version wins when both have one.
        foreach (var prefer in new[] { true, false })
        {
            var version = ReleaseCatalogPresentation.ProductVersion(
                ReleaseCatalogPresentation.Recommended(answer, "linux/amd64", UpdateHintPolicy.HostProfile(prefer)));
            // Null and empty both mean there is no version under this profile.
            if (version is not null and not { Length: 0 }) return version;
        }
        // This is never null; empty means no product version was found.
        return "";
    }

    static UpdateCheckResult Unreadable(string channel, string code) =>
        new(UpdateCheckOutcome.Unreadable, channel, Code: code);
}
