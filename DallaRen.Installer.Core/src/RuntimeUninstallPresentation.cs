/*
 * Turns JSON uninstall plans and job records for a WSL-hosted runtime into what a removal page
 * shows and allows: localized message keys, a PageState, leftover lines and yes/no gates. Each
 * method is static and keeps no shared state; the results depend only on the inputs, the clock and
 * the local time zone. Strings are looked up through the caller's text function, so the keys here
 * are only keys. The plan checks (VerifiedPlan, VerifiedPreparedPlan, VerifiedRetryPlan) and the
 * record checks (CompletedRemoval, PreparedRemovalFor, CanResume, CanReviewRetry) all end in
 * RuntimeMatches, so a plan or record is tied to one environment and one WSL target.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace DallaRen.Installer;
public static class RuntimeUninstallPresentation
{
    /// <summary>
    /// Builds newline-joined lines of operation id, stage and error code, skipping empty ones.
    /// </summary>
    public static string TechnicalDetails(JsonElement record, Func<string, string> text)
    {
        List<string> lines = new() { Text(record, "operationId"), Text(record, "stage"), Text(record, "errorCode") };
        // For a foreign-workload error, the raw message is shown only if it is exactly one "pid=…
        // executable=… [unit=…]" record with no other text; anything else is replaced by a
        // localized fallback.
        if (Text(record, "errorCode") == "RUNTIME_SNAPSHOT_FOREIGN_WORKLOAD") {
            var message = Text(record, "errorMessage");
            lines.Add(Regex.IsMatch(message, @"\Apid=[0-9]{1,10} executable=[A-Za-z0-9_.()@+\-]{1,128}(?: unit=[A-Za-z0-9_.@+\-]{1,128})?\z") ? message : text("installerPurgeMissingWorkloadDetails"));
        }
        return string.Join("\n", lines.Where(line => line.Length > 0));
    }
    public static string ForeignWorkloadText(string? message, Func<string, string> text)
    {
        // Unlike the check in TechnicalDetails, the pid record may follow a prefix ending in ": ",
        // so "snapshot: pid=42 executable=zsh" matches and captures "zsh". The match must still
        // run to the end of the string.
        var match = Regex.Match(message ?? "", @"(?:\A|: )pid=[0-9]{1,10} executable=([A-Za-z0-9_.()@+\-]{1,128})(?: unit=[A-Za-z0-9_.@+\-]{1,128})?\z");
        var executable = match.Success ? match.Groups[1].Value : "";
        // Only these executable names get a specific message; any other name, or no match at all,
        // leaves the key empty.
        var key = executable switch { "ijent" => "installerPurgeForeignIde", "node" => "installerPurgeForeignEditor", "bash" or "dash" or "fish" or "sudo" or "tmux" or "sh" or "su" or "zsh" or "screen" => "installerPurgeForeignTerminal", _ => "" };
        // The looked-up template gets the executable as format argument {0}, so "zsh" is put into
        // the terminal message.
        return key.Length > 0 ? string.Format(text(key), executable) : text("installerPurgeForeignWorkload");
    }
    /// <summary>
    /// Visibility flags for each control, plus the footer text key; one record per page mode.
    /// </summary>
    public sealed record PageState(PageMode Mode, bool ShowScope, bool ShowConsent, bool ShowStart, bool ShowInspect, bool InspectIsPrimary, bool ShowResume, bool ShowRetry, bool RetryIsPrimary, bool BackEnabled, string FooterKey);
    public enum PageMode { Checking, Review, Refused, Running, NeedsAttention, Completed }
    /// <summary>
    /// Chooses the page mode in priority order: a removal call in flight, then review (busy,
    /// unverified, ready), then the record's state. busy matters only while reviewing, and
    /// consented changes only the footer key.
    /// </summary>
    public static PageState Page(bool busy, bool removalCall, bool reviewing, bool verified, bool consented, string recordState, bool resumable, bool replannable)
    {
        // Back is disabled only while a removal call is in flight; every other return path keeps
        // it enabled.
        var backEnabled = !removalCall;
        if (removalCall) return new(PageMode.Running, false, false, false, false, false, false, false, false, backEnabled, "installerPurgeRunningFooter");
        if (reviewing) {
            if (busy) return new(PageMode.Checking, false, false, false, false, false, false, false, false, backEnabled, "installerPurgeCheckingFooter");
            // An unverified plan refuses the start but still offers Inspect, as the primary
            // action.
            if (!verified) return new(PageMode.Refused, false, false, false, true, true, false, false, false, backEnabled, "installerPurgeBlockedShort");
            return new(PageMode.Review, true, true, true, true, false, false, false, false, backEnabled, consented ? "installerUxPurgeReady" : "installerUxPurgeConfirm");
        }
        if (recordState == "completed") return new(PageMode.Completed, false, false, false, false, false, false, false, false, backEnabled, "installerUxTaskComplete");
        // Resume and Retry each follow their own flag. Retry is primary only when resume is not
        // possible: resumable=false with replannable=true makes Retry primary, and with both true
        // both are shown and Retry is not primary.
        if (resumable || replannable) return new(PageMode.NeedsAttention, false, false, false, false, false, resumable, replannable, !resumable, backEnabled, "installerTaskAttention");
        return new(PageMode.Running, false, false, false, false, false, false, false, false, backEnabled, "installerPurgeRunningFooter");
    }
    /// <summary>
    /// Maps a backend error code to a reason text key. Two codes share the deployment-blocked key.
    /// An unknown code becomes "failed" when a job exists and "blocked" when none does.
    /// </summary>
    public static string ReasonKey(string code, bool jobExists) => code switch {
        "RUNTIME_UNINSTALL_ENVIRONMENT_NOT_OWNED" or "RUNTIME_NOT_OWNED" or "UNMANAGED_WSL_DISTRIBUTION" => "installerPurgeOwnerUnverified",
        "PREPARED_RUNTIME_DATA_PRESENT" or "PREPARED_RUNTIME_WORKLOAD_PRESENT" or "PREPARED_RUNTIME_DATA_UNVERIFIED" => "installerPurgeUnexpectedData",
        "PREPARED_RUNTIME_OPERATION_ACTIVE" => "installerPurgeDeploymentBlocked",
        "PREPARED_RUNTIME_RELEASE_UNVERIFIED" => "installerPurgeReleaseUnverified",
        "PREPARED_RUNTIME_HOST_ACTIVE" => "installerPurgePreparedHostActive",
        "PREPARED_RUNTIME_IMPORT_IN_PROGRESS" or "TRANSFER_STILL_ACTIVE" => "installerPurgePreparedBusy",
        "BACKEND_AUTHORIZATION_UPGRADE_REQUIRED" => "installerAuthorizationUpgradeRequired",
        "BACKEND_AUTHORIZATION_UNAVAILABLE" or "TARGET_RUNNER_VERIFICATION_FAILED" or "UNKNOWN_METHOD" => "installerAuthorizationUnavailable",
        "SUPER_ADMIN_VERIFICATION_REQUIRED" => "installerAuthorizationRequired",
        "RUNTIME_SNAPSHOT_FOREIGN_WORKLOAD" => "installerPurgeForeignWorkload",
        "RUNTIME_UNINSTALL_ACTIVE_DEPLOYMENT" => "installerPurgeDeploymentBlocked",
        "RUNTIME_UNINSTALL_FOREIGN_DIRECTORY_CONTENT" => "installerPurgeForeignContent",
        "RUNTIME_BACKUP_OPERATION_BUSY" or "RUNTIME_BACKUP_WORKER_RUNNING" => "installerPurgeBlockedJob",
        "RUNTIME_SETUP_BUSY" => "installerPurgeBlockedSetup",
        "RUNTIME_UNINSTALL_TOOLS_REQUIRED" => "installerPurgeBlockedTools",
        _ => jobExists ? "installerPurgeFailed" : "installerPurgeBlocked",
    };

    /// <summary>
    /// Gives one two-line entry per rollback copy or preserved import: a localized label, then the
    /// path, size and optional date.
    /// </summary>
    public static IReadOnlyList<string> LeftoverLines(JsonElement plan, Func<string, string> text)
    {
        var lines = new List<string>();
        // Returns an empty list when the plan is not an object or has no "leftovers" array.
        if (plan.ValueKind != JsonValueKind.Object || !plan.TryGetProperty("leftovers", out var leftovers) || leftovers.ValueKind != JsonValueKind.Array) return lines;
        foreach (var item in leftovers.EnumerateArray()) {
            var kind = Text(item, "kind");
            // Items of any other kind, or with an empty path, are skipped silently.
            if (kind is "rollback-copy" or "preserved-import" && Text(item, "path").Length > 0) {
                // A missing, non-numeric or non-Int64 byte count is shown as 0 bytes.
                var bytes = item.TryGetProperty("bytes", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : 0L;
                // The date is appended only if it parses with the invariant culture and falls
                // after the year 2000; it is shown in local time as yyyy-MM-dd.
                var date = DateTimeOffset.TryParse(Text(item, "createdAt"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var created) && created.Year > 2000 ? $" · {created.ToLocalTime():yyyy-MM-dd}" : "";
                lines.Add($"{text(kind == "rollback-copy" ? "installerPurgeLeftoverRollback" : "installerPurgeLeftoverImport")}\n{Text(item, "path")} · {ByteSize.Format(bytes)}{date}");
            }
        }
        return lines;
    }
    /// <summary>
    /// Proof values accepted for prepared (format 2) plans and records.
    /// </summary>
    public static readonly string[] PreparedProofs = { "never-imported", "no-backend", "failed-first-install", "uninitialized-first-install", "uncommitted-first-install" };
    public const string DistributionName = "DallaRenRuntime";
    public const string UncommittedFirstInstall = "uncommitted-first-install";
    /// <summary>
    /// Accepts a format-1 plan only with a 64-hex digest, the fixed distribution name, a runtime
    /// matching the target that has a distribution id, and a valid time window.
    /// </summary>
    public static bool VerifiedPlan(JsonElement plan, JsonElement selectedTarget, string environmentId)
    {
        if (plan.ValueKind != JsonValueKind.Object || !plan.TryGetProperty("formatVersion", out var versionElement) || !versionElement.TryGetInt32(out var version) || version != 1 || !Digest(Text(plan, "planDigest")) || Text(plan, "distribution") != DistributionName || !plan.TryGetProperty("runtime", out var planned) || !RuntimeMatches(planned, selectedTarget, environmentId)) return false;
        // The window needs createdAt not in the future, expiresAt still in the future, and
        // expiresAt after createdAt.
        return DateTimeOffset.TryParse(Text(plan, "createdAt"), out var created) && DateTimeOffset.TryParse(Text(plan, "expiresAt"), out var expires) && created <= DateTimeOffset.UtcNow && expires > DateTimeOffset.UtcNow && expires > created;
    }
    /// <summary>
    /// Starting also needs the user's destructive confirmation, checked before the plan.
    /// </summary>
    public static bool CanStart(JsonElement plan, JsonElement target, string environmentId, bool destructiveConfirm)
        => destructiveConfirm && VerifiedPlan(plan, target, environmentId);
    public static bool VerifiedPreparedPlan(JsonElement plan, JsonElement selectedTarget, string environmentId)
    {
        // A format-2 plan also needs an operation id and a known proof. Only a "never-imported"
        // proof may leave out the distribution id.
        if (plan.ValueKind != JsonValueKind.Object || !plan.TryGetProperty("formatVersion", out var version) || !version.TryGetInt32(out var number) || number != 2 || !Digest(Text(plan, "planDigest")) || Text(plan, "operationId").Length == 0 || !PreparedProofs.Contains(Text(plan, "proof")) || !plan.TryGetProperty("runtime", out var runtime) || !RuntimeMatches(runtime, selectedTarget, environmentId, Text(plan, "proof") != "never-imported")) return false;
        // An uncommitted first install is accepted only if the plan preserves the license binding,
        // as KeepsActivation checks.
        if (Text(plan, "proof") == UncommittedFirstInstall && !KeepsActivation(plan)) return false;
        // Only expiry is checked here; createdAt is not used.
        return DateTimeOffset.TryParse(Text(plan, "expiresAt"), out var expires) && expires > DateTimeOffset.UtcNow;
    }
    /// <summary>
    /// True only when "preserves" is an array holding exactly one string, "online-license-binding";
    /// more items, or another value, fail.
    /// </summary>
    public static bool KeepsActivation(JsonElement plan) => plan.ValueKind == JsonValueKind.Object && Text(plan, "proof") == UncommittedFirstInstall && plan.TryGetProperty("preserves", out var preserves) && preserves.ValueKind == JsonValueKind.Array && preserves.GetArrayLength() == 1 && preserves[0].ValueKind == JsonValueKind.String && preserves[0].GetString() == "online-license-binding";
    /// <summary>
    /// Matches a prepared removal record by owner, action, operation id and plan proof and digest.
    /// The distribution id is never required here, even for proofs other than never-imported.
    /// </summary>
    public static bool PreparedRemovalFor(JsonElement record, JsonElement target, string environmentId)
      => record.ValueKind == JsonValueKind.Object && Text(record, "owner") == "dallaren-maintenance" && Text(record, "action") == "uninstall" && Text(record, "operationId").Length > 0 && record.TryGetProperty("plan", out var plan) && PreparedProofs.Contains(Text(plan, "proof")) && Digest(Text(plan, "planDigest")) && record.TryGetProperty("runtime", out var runtime) && RuntimeMatches(runtime, target, environmentId, false);
    public static bool CompletedPreparedRemoval(JsonElement record, JsonElement target, string environmentId)
      => PreparedRemovalFor(record, target, environmentId) && Text(record, "state") == "completed" && Text(record, "stage") == "completed";
    public static bool ConfirmedRemoval(JsonElement record, JsonElement target, string environmentId)
      => CompletedRemoval(record, target, environmentId) || CompletedPreparedRemoval(record, target, environmentId);
    /// <summary>
    /// Returns the key of a close warning, or null when closing needs none. A call in flight wins
    /// over any record state.
    /// </summary>
    public static string? CloseNoticeKey(JsonElement record, bool prepared, bool removalCallInFlight)
    {
        if (removalCallInFlight) return "installerWorkflowCloseRemovalStep";
        var state = record.ValueKind == JsonValueKind.Object ? Text(record, "state") : "";
        if (state is "" or "not-started" or "completed") return null;
        // Prepared removals, and any state other than running, such as needs-recovery, get the
        // waiting notice.
        return prepared || state != "running" ? "installerWorkflowCloseRuntimeWaiting" : "installerWorkflowCloseRuntimeRemoval";
    }
    /// <summary>
    /// Picks the last started uninstall job for this environment and target, ordering by createdAt
    /// as ordinal strings. Returns a default JsonElement when jobs is not an array or no job
    /// matches.
    /// </summary>
    public static JsonElement PriorUninstall(JsonElement jobs, JsonElement target, string environmentId)
        => jobs.ValueKind != JsonValueKind.Array ? default : jobs.EnumerateArray()
        .Where(job => Text(job, "action") == "uninstall" && Text(job, "state") != "not-started" && job.TryGetProperty("runtime", out var runtime) && Text(runtime, "environmentId") == environmentId && Text(runtime, "targetId") == Text(target, "id"))
        .OrderBy(job => Text(job, "createdAt"), StringComparer.Ordinal).LastOrDefault();
    /// <summary>
    /// Resume is offered for any of our own uninstall records in needs-recovery, whatever its stage
    /// or error.
    /// </summary>
    public static bool CanResume(JsonElement record) => record.ValueKind == JsonValueKind.Object && Text(record, "owner") == "dallaren-maintenance" && Text(record, "action") == "uninstall" && Text(record, "operationId").Length > 0 && Text(record, "state") == "needs-recovery";
    /// <summary>
    /// Retry with a new review is narrower: never after a foreign-workload error, and only from the
    /// freezing stage or from uninstall-runtime with pauseHost set.
    /// </summary>
    public static bool CanReviewRetry(JsonElement record) => record.ValueKind == JsonValueKind.Object && Text(record, "owner") == "dallaren-maintenance" && Text(record, "action") == "uninstall" && Text(record, "operationId").Length > 0 && Text(record, "state") == "needs-recovery" && Text(record, "errorCode") != "RUNTIME_SNAPSHOT_FOREIGN_WORKLOAD" && (Text(record, "stage") == "freezing" || (Text(record, "stage") == "uninstall-runtime" && Flag(record, "pauseHost")));
    /// <summary>
    /// The retry plan must name the parent's operation id in recoveryOf. Its
    /// stoppedRuntimeContinuation flag must be true exactly when the parent stopped in
    /// uninstall-runtime, and false or absent after freezing.
    /// </summary>
    public static bool VerifiedRetryPlan(JsonElement plan, JsonElement parent, JsonElement target, string environmentId)
      => CanReviewRetry(parent) && VerifiedPlan(plan, target, environmentId) && Text(plan, "recoveryOf") == Text(parent, "operationId") && Flag(plan, "stoppedRuntimeContinuation") == (Text(parent, "stage") == "uninstall-runtime");
    /// <summary>
    /// A normal removal counts as complete only with completed state and stage, no error code, and
    /// a runtime that has a distribution id.
    /// </summary>
    public static bool CompletedRemoval(JsonElement record, JsonElement target, string environmentId) => record.ValueKind == JsonValueKind.Object && Text(record, "owner") == "dallaren-maintenance" && Text(record, "action") == "uninstall" && Text(record, "state") == "completed" && Text(record, "stage") == "completed" && Text(record, "operationId").Length > 0 && Text(record, "errorCode").Length == 0 && record.TryGetProperty("runtime", out var runtime) && RuntimeMatches(runtime, target, environmentId);
    /// <summary>
    /// A distribution id that parses must be a non-empty GUID. One that does not parse passes only
    /// when it is empty and not required, so a malformed id always fails.
    /// </summary>
    private static bool RuntimeMatches(JsonElement runtime, JsonElement target, string environmentId, bool requireDistribution = true) => runtime.ValueKind == JsonValueKind.Object && target.ValueKind == JsonValueKind.Object && Text(target, "transport") == "wsl" && environmentId.Length > 0 && Text(target, "id").Length > 0 && Text(runtime, "environmentId") == environmentId && Text(runtime, "targetId") == Text(target, "id") && (Guid.TryParse(Text(runtime, "distributionId"), out var id) ? id != Guid.Empty : !requireDistribution && Text(runtime, "distributionId").Length == 0) && SafeDirectory(Text(runtime, "directory"));
    /// <summary>
    /// Requires an absolute drive path such as "C:\DallaRen\runtime" with at least one segment.
    /// "C:\" fails for having none. "C:\a\..\b" fails on "..", and "C:\a.\b" fails on a trailing
    /// dot. Control characters and any colon after the drive also fail.
    /// </summary>
    private static bool SafeDirectory(string path) => path.Length >= 4 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '/' or '\\' && !path[3..].Contains(':') && !path.Any(char.IsControl) && path[3..].Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } parts && parts.All(part => part != "." && part != ".." && !part.EndsWith(' ') && !part.EndsWith('.'));
    /// <summary>
    /// Accepts exactly 64 hex digits in either case.
    /// </summary>
    private static bool Digest(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 do not.
    /// </summary>
    private static bool Flag(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var flag) && flag.ValueKind == JsonValueKind.True;
    private static string Text(JsonElement value, string name) => MaintenancePresentation.Text(value, name);
}
