/*
 * Turns a compatibility result document into text through the caller's key-to-text function.
 * Format gives the full operator listing: the selected plan or the no-candidate code, then every
 * violation of up to 20 rejected candidates, each rendered by ViolationDetails as an optional
 * plain sentence followed by its raw fields. ForUser gives a short summary instead: Reason maps
 * each violation code to a rank and message, one message is kept per rank, and the three lowest
 * ranks appear under a heading.
 */
namespace DallaRen.Installer;

using System.Globalization;
using System.Text.Json;

// Read-only explanation of a candidate's rejections for operators. Every rule
// reason code the compatibility evaluator emits maps to one human reason, and
// the machine-readable conclusion is preserved under the reason.
public static class ReleaseExplanation
{
    // Reasons absent from the table rank last, below every mapped reason.
    private const int OtherRank = 100;

    /// <summary>
    /// Lines come in fixed order: stack id, verification label, advisories, components, selection
    /// reason, then rejection details.
    /// </summary>
    public static string Format(JsonElement result, Func<string, string> text)
    {
        var lines = new List<string>();
        if (result.TryGetProperty("plan", out var plan)
            && plan.ValueKind == JsonValueKind.Object)
        {
            // stackId, verification, components and selectionReason are read with GetProperty, so
            // the plan must carry all four; only warnings is optional.
            lines.Add(plan.GetProperty("stackId").GetString() ?? "");
            lines.Add(text(plan.GetProperty("verification").GetString()
                == "stack-verified"
                ? "installerReleaseVerified" : "installerReleaseContractOnly"));
            if (plan.TryGetProperty("warnings", out var advisories))
            {
                foreach (var advisory in advisories.EnumerateArray())
                {
                    // The offline recheck advisory gets its own sentence plus " · subject" when a
                    // non-empty string subject exists; every other advisory is shown in the same
                    // form as a rejection violation.
                    if ((advisory.GetProperty("code").GetString() ?? "") == "OFFLINE_EXTERNAL_RECHECK_REQUIRED")
                    {
                        var subject = advisory.TryGetProperty("subject", out var value)
                            ? value.GetString() ?? "" : "";
                        lines.Add(text("installerReleaseOfflineExternalRecheck")
                            + (subject.Length == 0 ? "" : " · " + subject));
                        continue;
                    }
                    lines.Add(ViolationDetails(advisory, text));
                }
            }
            var components = plan.GetProperty("components");
            // Ordinal name order makes the "name  version" lines independent of the property order
            // in the document.
            foreach (var component in components.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                lines.Add(component.Name + "  "
                    + component.Value.GetProperty("version").GetString());
            }
            lines.Add(plan.GetProperty("selectionReason").GetString() ?? "");
        }
        else
        {
            lines.Add(text("installerReleaseNoCandidate"));
            // Field yields an empty string for a missing code or one that is neither string nor
            // number, and then no code line is added.
            var code = Field(result, "code");
            if (code is not null && code.Length > 0) lines.Add(code);
        }

        if (result.TryGetProperty("rejected", out var rejected))
        {
            // Only the first 20 rejected candidates are listed, but each contributes all of its
            // violations; unlike ForUser, this loop expects a violations array on every item.
            foreach (var item in rejected.EnumerateArray().Take(20))
            {
                foreach (var violation in item.GetProperty("violations").EnumerateArray())
                    lines.Add(ViolationDetails(violation, text));
            }
        }
        return string.Join("\n", lines);
    }

    // A simplified rendering: the distinct reasons, most specific first (by
    // rank), three at most. Without any rejection the result's own code is
    // explained instead.
    public static string ForUser(JsonElement result, Func<string, string> text,
        Func<long, SizeRounding, string> formatBytes)
    {
        // SortedDictionary enumerates Values in ascending key order, which is what orders the
        // output by rank.
        var reasons = new SortedDictionary<int, string>();
        if (result.TryGetProperty("rejected", out var rejected)
            && rejected.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in rejected.EnumerateArray().Take(20))
            {
                if (item.TryGetProperty("violations", out var violations)
                    && violations.ValueKind == JsonValueKind.Array)
                {
                    foreach (var violation in violations.EnumerateArray())
                    {
                        var (rank, message) = Reason(Field(violation, "code"),
                            Field(violation, "required"), Field(violation, "actual"),
                            text, formatBytes);
                        // For instance, SCHEMA_DIRTY followed by SCHEMA_LINEAGE_MISMATCH, both
                        // rank 13, leaves only the storage message, and a repeated code changes
                        // nothing.
                        reasons.TryAdd(rank, message);
                    }
                }
            }
        }
        if (reasons.Count == 0)
        {
            // With empty required and actual, a disk-space code here gets the generic disk
            // message, and an absent or unknown code gets the rank-100 catch-all.
            var (rank, message) = Reason(Field(result, "code"), "", "", text, formatBytes);
            reasons[rank] = message;
        }

        // Example: codes DOWNGRADE_FORBIDDEN, MINIMUM_OS_NOT_MET, an unmapped code and
        // FEATURE_SET_MISMATCH produce the heading, then the rank 1, 4 and 5 messages; Take(3)
        // drops the rank-100 message.
        return string.Join("\n", new[] { text("installerReleaseNoCandidateReasons") }
            .Concat(reasons.Values.Take(3)));
    }

    // Maps a reason code to its rank and message; several codes may share one
    // rank, and the first message seen for a rank is the one shown.
    private static (int, string) Reason(string code, string required, string actual,
        Func<string, string> text, Func<long, SizeRounding, string> formatBytes)
    {
        switch (code)
        {
            case "MINIMUM_OS_NOT_MET":
                return (1, text("installerWindowsRequired"));
            case "INSUFFICIENT_DISK_SPACE":
                // NumberStyles.None accepts only plain digits, so a sign, spaces, a decimal point,
                // an exponent or a value beyond long range selects the generic message. When both
                // parse, needed is rounded up and available down, as the first and second format
                // arguments: required 5368709120 and actual 1073741824 become
                // formatBytes(5368709120, Up) and formatBytes(1073741824, Down).
                return (2, long.TryParse(required, NumberStyles.None, CultureInfo.InvariantCulture,
                        out var needed) && long.TryParse(actual, NumberStyles.None,
                        CultureInfo.InvariantCulture, out var available)
                    ? string.Format(CultureInfo.CurrentCulture,
                        text("installerReasonDiskSpace"), formatBytes(needed, SizeRounding.Up),
                        formatBytes(available, SizeRounding.Down))
                    : text("installerReasonDiskSpaceGeneric"));
            case "INSTALLER_UPDATE_REQUIRED":
            case "DEPLOYMENT_UPDATE_REQUIRED":
                return (3, text("installerWorkflowInstallerUpdateHelp"));
            case "DOWNGRADE_FORBIDDEN":
                return (4, text("installerReasonNewerInstalled"));
            case "FEATURE_SET_MISMATCH":
                return (5, text("installerReasonModules"));
            case "PRODUCT_TARGET_MISMATCH":
            case "PROFILE_MISMATCH":
            case "COMPONENT_PLATFORM_UNAVAILABLE":
                return (6, text("installerReasonLocation"));
            case "CAPABILITY_REQUIRED":
                return (7, text("installerReasonCapabilities"));
            case "COMPONENT_CONSTRAINT_UNSATISFIED":
            case "INTERFACE_CONSTRAINT_UNSATISFIED":
            case "CUSTOM_PIN_UNSATISFIED":
                return (8, text("installerReasonDependencies"));
            case "EXTERNAL_CAPABILITY_UNKNOWN":
            case "EXTERNAL_CONSTRAINT_UNSATISFIED":
                return (9, text("installerReasonExternal"));
            case "COMPONENT_METADATA_REQUIRED":
            case "RELEASE_TRUST_TIER_MISMATCH":
            case "COMPONENT_REFERENCE_MISMATCH":
            case "INVALID_STACK":
                return (10, text("installerReasonMetadata"));
            case "ROLLOUT_NOT_ELIGIBLE":
                return (11, text("installerReasonRollout"));
            case "BRIDGE_RELEASE_REQUIRED":
            case "CONFIGURATION_MIGRATION_REQUIRED":
            case "INFRASTRUCTURE_UPGRADE_UNSUPPORTED":
                return (12, text("installerReasonUpgradePath"));
            case "SCHEMA_WRITE_INCOMPATIBLE":
            case "ROLLBACK_STATE_UNSUPPORTED":
            case "STORAGE_STATE_UNKNOWN":
            case "SCHEMA_DIRTY":
            case "SCHEMA_READ_INCOMPATIBLE":
                return (13, text("installerReasonStorage"));
            case "SCHEMA_LINEAGE_MISMATCH":
                return (13, text("installerReasonLineage"));
            case "PRERELEASE_NOT_ALLOWED":
                return (14, text("installerReasonPrerelease"));
            case "REPAIR_VERSION_MISMATCH":
                return (15, text("installerReasonRepair"));
            // Unmapped reasons rank 100, below every mapped reason so that they
            // are last.
            default:
                return (OtherRank, text("installerReasonOther"));
        }
    }

    /// <summary>
    /// Returns string values unchanged and numbers as their raw JSON text, so 1024 becomes "1024";
    /// a non-object element, a missing key or a value of any other kind gives an empty string.
    /// </summary>
    private static string? Field(JsonElement value, string key)
    {
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty(key, out var property))
        {
            return "";
        }
        if (property.ValueKind == JsonValueKind.String)
        {
            return property.GetString() ?? "";
        }
        if (property.ValueKind == JsonValueKind.Number)
        {
            // The verbatim number token.
            return property.GetRawText();
        }
        return "";
    }

    // The plain-language reason, where one exists, followed by the full
    // machine-readable detail of the violation.
    private static string ViolationDetails(JsonElement violation,
        Func<string, string> text)
    {
        // Each key present on the violation adds one segment in this fixed order, empty when its
        // value is neither string nor number; {code:"X", required:"2", actual:"1"} gives "X · 2 ·
        // 1".
        var detail = string.Join(" · ", new[] { "code", "subject", "dependency",
                "required", "actual" }.Where(k => violation.TryGetProperty(k, out _))
            .Select(k => Field(violation, k)));
        // Required passes only string values, so a numeric required or actual reaches the
        // humanizer as an empty string while still appearing in the detail; a null result leaves
        // the detail alone.
        var humanized = PreflightPresentation.Violation(
            Required(violation, "code"), Required(violation, "required"),
            Required(violation, "actual"), text);
        return humanized is null ? detail : $"{humanized} ({detail})";
    }

    private static string Required(JsonElement value, string key)
    {
        if (!value.TryGetProperty(key, out var property)
            || property.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return property.GetString() ?? "";
    }
}
