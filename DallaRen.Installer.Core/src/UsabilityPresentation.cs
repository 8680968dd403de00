/*
 * Classifies failure codes into identity, authorization, connection, claim and runtime groups,
 * then turns a code or an environment entry into catalog keys for titles, hints, Home status and
 * next steps. The predicates are always tested in one fixed order, so a code matching several
 * groups takes the first one. EnvironmentStatus is the central derivation: NeedsAttention,
 * NeedsActivation and AttentionCount recompute it per entry, and NextStepKey maps its result.
 * Outstanding-task lookups from OutstandingOperationPresentation override or suppress several of
 * these answers.
 */
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>
/// Pure presentation policies kept out of WinForms for exhaustive golden tests.
/// </summary>
public static class UsabilityPresentation
{
    /// <summary>
    /// Suffix tests are ordinal, so they are case-sensitive. "BACKEND_IDENTITY_CHANGED" matches,
    /// while "BACKEND_IDENTITY_UNAVAILABLE" matches no suffix and is left to ConnectionFailure.
    /// </summary>
    public static bool IdentityConflict(string code) =>
        code.EndsWith("_IDENTITY_CHANGED", StringComparison.Ordinal) ||
        code.EndsWith("_IDENTITY_MISMATCH", StringComparison.Ordinal) ||
        code.EndsWith("_IDENTITY_INVALID", StringComparison.Ordinal) ||
        code.EndsWith("_IDENTITY_CONFLICT", StringComparison.Ordinal) ||
        code is "OWNERSHIP_EVIDENCE_INVALID" or "HOST_KEY_CHANGED" or
            "SSH_HOST_KEY_CHANGED" or "SSH_HOST_KEY_MISMATCH" or "SSH_HOST_KEY_VERIFICATION_FAILED";

    /// <summary>
    /// Exact, case-sensitive matches only; a code outside this list is never treated as needing
    /// credentials, however similar it looks.
    /// </summary>
    public static bool AuthorizationFailure(string code) =>
        code is "AUTHENTICATION_FAILED" or "SSH_PERMISSION_DENIED" or
            "AUTHORIZATION_REQUIRED" or "SUDO_PASSWORD_REQUIRED" or "SUDO_PERMISSION_DENIED" or "AUTHORIZATION_DENIED" or
            "BACKEND_AUTHORIZATION_REQUIRED" or "BACKEND_AUTHORIZATION_EXPIRED" or
            "SUPER_ADMIN_VERIFICATION_REQUIRED" or
            "PERMISSION_DENIED" or "ACCESS_DENIED" or "SUDO_REQUIRED" or
            "SSH_AUTH_FAILED" or "SSH_KEY_INVALID" or "SSH_AUTHENTICATION_FAILED" or
            "SSH_CREDENTIALS_REQUIRED" or "SSH_KEY_UNAVAILABLE" or
            "SUDO_AUTH_FAILED" or "SUDO_FAILED";

    /// <summary>
    /// Exact matches only. BACKEND_IDENTITY_UNAVAILABLE is listed here and is not an identity
    /// conflict.
    /// </summary>
    public static bool ConnectionFailure(string code) =>
        code is "SSH_CONNECT_FAILED" or "SSH_CONNECTION_FAILED" or "SSH_CONNECTION_LOST" or
            "SSH_CONNECT_TIMEOUT" or "SSH_UNAVAILABLE" or "SSH_TIMEOUT" or
            "CONNECTION_UNAVAILABLE" or "COORDINATOR_DISCONNECTED" or "BACKEND_IDENTITY_UNAVAILABLE" or
            "OPERATION_CONNECTION_CHANGED";

    /// <summary>
    /// Identity beats authorization, which beats connection. Any unmatched code, including an empty
    /// string, becomes "inspection-failed".
    /// </summary>
    public static string FailureState(string code) =>
        IdentityConflict(code) ? "identity-conflict" :
        AuthorizationFailure(code) ? "authorization-required" :
        ConnectionFailure(code) ? "unreachable" : "inspection-failed";

    /// <summary>
    /// Only these two codes count, and they feed the runtime branches of FailureTitle, FailureHint,
    /// EnvironmentStatus and Operable.
    /// </summary>
    public static bool RuntimeUnavailable(string code) =>
        code is "SERVICE_RUNTIME_STOPPED" or "SERVICES_INTENTIONALLY_STOPPED";

    /// <summary>
    /// Same precedence as FailureState, with extra branches after it. TARGET_INPUT_REQUIRED has its
    /// own title. Codes starting "CLAIM_" take the title from CoordinatorFailurePresentation.
    /// SERVICE_RUNTIME_STOPPED and SERVICES_INTENTIONALLY_STOPPED get different titles. Everything
    /// else gets the generic inspection title.
    /// </summary>
    public static string FailureTitle(string code) =>
        IdentityConflict(code) ? "installerUxIdentityError" :
        AuthorizationFailure(code) ? "installerUxAuthorizationError" :
        ConnectionFailure(code) ? "installerUxConnectionError" :
        code == "TARGET_INPUT_REQUIRED" ? "installerEditorTargetRequired" :
        ClaimRefused(code) ? CoordinatorFailurePresentation.ClaimRefusal(code).Title :
        RuntimeUnavailable(code) ?
            code == "SERVICE_RUNTIME_STOPPED" ? "installerRuntimeStartupNotRunning" :
            "installerServicesNotReadyTitle" :
        "installerUxInspectionError";

    /// <summary>
    /// Mirrors FailureTitle's order but has no TARGET_INPUT_REQUIRED branch, so that code pairs its
    /// specific title with the generic inspection hint.
    /// </summary>
    public static string FailureHint(string code) =>
        IdentityConflict(code) ? "installerUxIdentityHint" :
        AuthorizationFailure(code) ? "installerUxAuthorizationHint" :
        ConnectionFailure(code) ? "installerUxConnectionHint" :
        ClaimRefused(code) ? CoordinatorFailurePresentation.ClaimRefusal(code).Help :
        RuntimeUnavailable(code) ? "installerRuntimeUnavailableMaintenanceHelp" :
        "installerUxInspectionHint";

    /// <summary>
    /// On Home, the generic inspection hint is swapped for the Home next-step key; every other hint
    /// passes through unchanged.
    /// </summary>
    public static string HomeFailureHint(string code) =>
        FailureHint(code) == "installerUxInspectionHint" ?
            "installerHomeInspectionNext" :
            FailureHint(code);

    /// <summary>
    /// Ordinal prefix test, so "claim_" in lower case is not a claim refusal.
    /// </summary>
    private static bool ClaimRefused(string code) => code.StartsWith("CLAIM_", StringComparison.Ordinal);

    /// <summary>
    /// True when the check found the client but its connection service is absent.
    /// </summary>
    public static bool MissingDevice(NativeInstallationSnapshot current) =>
        current.ErrorCode.Length == 0
        && current.Client.Installed && !current.DeviceService.Installed;

    /// <summary>
    /// True when the device service is missing, the client's files are missing, or
    /// the device service is installed but not registered.
    /// </summary>
    public static bool NeedsRepair(NativeInstallationSnapshot current) =>
        MissingDevice(current)
        || (current.ErrorCode.Length == 0
            && current.Client.Installed
            && (current.Client.RuntimeState == "files-missing"
                || (current.DeviceService.Installed
                    && current.DeviceService.RuntimeState == "not-registered")));

    /// <summary>
    /// Dispatches to the per-domain map; any domain value outside these four throws, including a
    /// value cast from an undefined integer.
    /// </summary>
    public static StatusKind StatusSeverity(StatusDomain domain, string key) => domain switch
    {
        StatusDomain.Environment => StatusKindMap.Environment(key),
        StatusDomain.Client => StatusKindMap.Client(key),
        StatusDomain.Device => StatusKindMap.Native(key),
        StatusDomain.Notice => StatusKindMap.Notice(key),
        _ => throw new ArgumentOutOfRangeException(nameof(domain)),
    };

    /// <summary>
    /// Unrecognised runtime states, including an empty string, read as unchecked rather than as an
    /// error.
    /// </summary>
    public static string ClientStatus(NativeComponent client) =>
        client.RuntimeState switch
        {
            "installed" => "installerHomeInstalled",
            "files-missing" => "installerHomeClientFilesMissing",
            "running" => "installerHomeRunning",
            "not-running" => "installerEditorNativeNotRunning",
            _ => "installerEditorNativeUnchecked",
        };

    /// <summary>
    /// Overlay the process state this process saw about the client's launch. When
    /// the snapshot reports the client as installed and an observed process is
    /// still confirmed, report whether it is running. Without an observation, or
    /// when the observation can no longer be confirmed, this is exactly
    /// ClientStatus.
    /// </summary>
    public static string ClientStatus(NativeComponent client, ClientProcess? process)
    {
        // The observed process only overrides a snapshot state of exactly "installed". Snapshot
        // states such as "running" or "files-missing" are kept, and an observation that Seen
        // returns null for is ignored.
        if (client.RuntimeState == "installed" &&
            process is { } observed && ClientLaunchPresentation.Seen(observed) is not null)
            return observed == ClientProcess.Running
                ? "installerHomeRunning"
                : "installerEditorNativeNotRunning";
        // No usable observation: the answer is the same as the snapshot-only overload.
        return ClientStatus(client);
    }

    /// <summary>
    /// "switching" is shown as needing attention; any unknown state maps to the unknown key.
    /// </summary>
    public static string DeviceStatus(NativeComponent service) =>
        service.RuntimeState switch
        {
            "running" => "installerHomeRunning",
            "stopped" => "installerHomeStopped",
            "session-managed" => "installerHomeSessionManaged",
            "starting" => "installerHomeStarting",
            "stopping" => "installerHomeStopping",
            "not-registered" => "installerHomeServiceUnregistered",
            "switching" => "installerHomeAttention",
            _ => "installerHomeUnknown",
        };

    /// <summary>
    /// Selective maintenance may leave services deliberately stopped.
    /// </summary>
    public static string EnvironmentStatus(EnvironmentEntry e, string? liveOperationId = null)
    {
        // The identity check reads the last error code, so an identity conflict wins over every
        // connection state, including maintenance-active.
        if (IdentityConflict(e.LastErrorCode)) return "installerUxIdentityError";
        if (e.ConnectionState == "authorization-required") return "installerUxAuthorizationError";
        if (e.ConnectionState == "inspection-failed") return "installerUxInspectionError";
        // Uninstall is reported as removal pending only when the last inspection exists and its
        // marker reads with action "uninstall". A missing inspection or an unreadable marker gives
        // maintenance pending.
        if (e.ConnectionState == "maintenance-active")
        {
            return e.LastInspection is { } marker &&
                RuntimeMaintenancePresentation.Read(marker)?.Action == "uninstall" ?
                "installerRuntimeRemovalPending" : "installerRuntimeMaintenancePending";
        }
        // Unreachable is decided before the outstanding-task check, so an unfinished task never
        // hides it.
        if (e.ConnectionState == "unreachable") return "installerHomeUnreachable";
        // A backup, clean-state or update command may have been interrupted after
        // status truth has changed, but before the machine-wide marker exists.
        OutstandingTask? task = OutstandingOperationPresentation.TaskOf(e);
        // The task is live only when liveOperationId is non-null and equals the task's operation
        // id; a null id always gives the non-live lines.
        if (task is not null)
            return OutstandingOperationPresentation.HomeLines(
                task.Record, liveOperationId is not null && liveOperationId == task.OperationId).StatusKey;
        // Runtime-unavailable uses its specific title only for the two runtime codes. With any
        // other code it falls through to "not checked" below.
        if (e.ConnectionState == "runtime-unavailable" && RuntimeUnavailable(e.LastErrorCode))
            return FailureTitle(e.LastErrorCode);
        // Any state other than "connected" that reaches here, unknown ones included, reads as not
        // checked.
        if (e.ConnectionState != "connected") return "installerHomeNotChecked";
        // Ownership is checked before module health, so an unmanaged connected entry never reports
        // its modules.
        if (!e.Managed) return "installerHomeOwnershipUnknown";
        if (e.LastInspection is { } inspection)
        {
            // Deliberately stopped means nothing to repair: shown before the
            // needs-activation fallback below.
            if (inspection.TryGetProperty("serviceLifecycle", out JsonElement lifecycle) &&
                ServiceLifecyclePresentation.IntentionallyStopped(lifecycle))
                return "installerServicesIntentionallyStopped";
        }
        // Precedence is needs-activation, then unavailable, then configuration-required, then all
        // healthy. For example, ["healthy","unavailable"] gives attention. An empty array gives
        // connected, because the length guard stops All from being true on nothing. A missing or
        // non-array moduleStatus also gives connected.
        if (e.LastInspection is { } inspection2)
            if (inspection2.TryGetProperty("moduleStatus", out JsonElement statuses) &&
                statuses.ValueKind == JsonValueKind.Array)
            {
                // A module element without a readable "state" contributes whatever Text returns
                // for it, which matches none of the known states unless it equals one.
                string[] values = [.. statuses.EnumerateArray().Select(
                    s => MaintenancePresentation.Text(s, "state"))];
                if (values.Contains("needs-activation")) return "installerHomeNeedsActivation";
                if (values.Contains("unavailable")) return "installerHomeAttention";
                if (values.Contains("configuration-required")) return "installerHomeConfigurationRequired";
                if (values.Length > 0 && values.All(s => s == "healthy")) return "installerHomeRunning";
            }
        return "installerHomeConnected";
    }

    /// <summary>
    /// A pending task suppresses every next step. For "not checked", the target's transport picks
    /// the local (wsl) or remote wording.
    /// </summary>
    public static string? NextStepKey(EnvironmentEntry e, string statusKey)
    {
        if (OutstandingOperationPresentation.TaskOf(e) is not null) return null;
        return statusKey switch
        {
            // After a successful safety check, Home names the self-service path.
            "installerHomeNotChecked" =>
                MaintenancePresentation.Text(e.Target, "transport") == "wsl" ?
                "installerHomeNotCheckedLocalNext" :
                "installerHomeNotCheckedRemoteNext",
            "installerUxAuthorizationError" => "installerHomeAuthorizationNext",
            "installerUxInspectionError" => "installerHomeInspectionNext",
            "installerHomeUnreachable" => "installerHomeUnreachableNext",
            _ => null,
        };
    }

    /// <summary>
    /// No inspection yields an empty list; otherwise this gives the ids of the diagnostics whose
    /// state is exactly "unavailable".
    /// </summary>
    public static IReadOnlyList<string> UnavailableModules(EnvironmentEntry e)
    {
        if (e.LastInspection is not { } inspection) return [];
        return [.. MaintenancePresentation.Diagnostics(inspection).Where(m => m.State == "unavailable").Select(m => m.Id)];
    }

    /// <summary>
    /// Managed entries are always grouped as Managed, even with an outstanding task; only unmanaged
    /// entries are split by task, then by undeployedLocal.
    /// </summary>
    public static HomeGroup GroupOf(EnvironmentEntry e, bool undeployedLocal)
    {
        if (e.Managed) return HomeGroup.Managed;
        return OutstandingOperationPresentation.TaskOf(e) is not null ? HomeGroup.Unfinished :
            undeployedLocal ? HomeGroup.Undeployed : HomeGroup.Connection;
    }

    /// <summary>
    /// An outstanding task alone counts. Otherwise only the listed status keys count, so attention,
    /// configuration-required and not-checked statuses do not.
    /// </summary>
    public static bool NeedsAttention(EnvironmentEntry e, string? liveOperationId = null) =>
        OutstandingOperationPresentation.TaskOf(e) is not null ||
        EnvironmentStatus(e, liveOperationId) is "installerHomeNeedsActivation" or
            "installerUxIdentityError" or "installerHomeUnreachable" or
            "installerUxAuthorizationError" or "installerUxInspectionError" or
            "installerRuntimeRemovalPending" or
            "installerRuntimeMaintenancePending";

    /// <summary>
    /// Requires a managed entry as well as the needs-activation status computed for the same live
    /// operation id.
    /// </summary>
    public static bool NeedsActivation(EnvironmentEntry e, string? liveOperationId = null) =>
        e.Managed && EnvironmentStatus(e, liveOperationId) == "installerHomeNeedsActivation";

    /// <summary>
    /// A stopped worker inside a ready WSL distribution has no deployment fact to
    /// trust yet. It is an actionable maintenance state, not unknown ownership.
    /// </summary>
    public static bool Operable(EnvironmentEntry e) =>
        e.ConnectionState == "connected" ||
        (e.Managed && !IdentityConflict(e.LastErrorCode) && !AuthorizationFailure(e.LastErrorCode) &&
            (e.ConnectionState == "not-checked" ||
                (e.ConnectionState == "runtime-unavailable" && RuntimeUnavailable(e.LastErrorCode))) &&
            MaintenancePresentation.Text(e.Target, "transport") == "wsl");

    /// <summary>
    /// Recomputes the full EnvironmentStatus for each entry; passing the same liveOperationId keeps
    /// the count consistent with each entry's own badge.
    /// </summary>
    public static int AttentionCount(IEnumerable<EnvironmentEntry> entries, string? liveOperationId = null) =>
        entries.Count(e => NeedsAttention(e, liveOperationId));

    /// <summary>
    /// When both pieces change, the required service and its matching client are
    /// one atomic change, so the headline names the service that blocks startup.
    /// </summary>
    public static string NativeSelectionHint(NativePresentedPlan plan, NativeInstallationSnapshot current,
        InstallOperation operation)
    {
        // A snapshot error makes the native state unknown before the plan is looked at at all.
        if (current.ErrorCode.Length > 0) return "installerHomeNativeUnknown";
        // With no changes, any item marked "current" means up to date. An empty plan, or one with
        // only other marks, gives "no changes".
        if (!plan.HasChanges)
            return plan.Items.Any(i => i.Change == "current")
                ? "installerNativeUpToDate"
                : "installerHomeNoChanges";
        // Both hints need the device to be missing and the plan to install device-service. A
        // repair always gets the repair wording; other operations get the add wording only when
        // the client is kept. Anything else falls through to the general key.
        if (MissingDevice(current) && plan.Items.Any(i => i.Id == "device-service" && i.Change == "install"))
        {
            if (operation == InstallOperation.Repair) return "installerUxRepairMissingDevice";
            if (plan.Items.Any(i => i.Id == "client" && i.Change == "keep")) return "installerUxAddMissingDevice";
        }
        return "installerHomeSelectionChanges";
    }

    /// <summary>An unmanaged WSL enrollment may be claimed; a remote ownership conflict may not.</summary>
    public static bool CanReviewClaim(JsonElement inspection)
    {
        // Anything that is not a JSON object cannot be claimed.
        if (inspection.ValueKind != JsonValueKind.Object) return false;
        // An inspection the installer can already manage needs no claim.
        if (MaintenancePresentation.CanManageInspection(inspection)) return false;
        // WSL evidence is externalBackend set to true, or an "environment" object with at least
        // one property; an empty object does not count.
        bool wsl = (inspection.TryGetProperty("externalBackend", out JsonElement external) && external.ValueKind == JsonValueKind.True) ||
            (inspection.TryGetProperty("environment", out JsonElement environment) &&
                environment.ValueKind == JsonValueKind.Object && environment.EnumerateObject().Any());
        // While the runtime-maintenance-active capability is present, a claim is not offered even
        // with WSL evidence.
        return wsl && !MaintenancePresentation.HasCapability(inspection, "runtime-maintenance-active");
    }

    /// <summary>
    /// The entry must be unmanaged, free of identity conflict, and have no task selected from its
    /// fresh inspection. It then qualifies by either of the two listed error codes or by
    /// CanReviewClaim on its inspection.
    /// </summary>
    public static bool OfferClaim(EnvironmentEntry entry) =>
        !entry.Managed && !IdentityConflict(entry.LastErrorCode) &&
        (entry.LastInspection is not { } fresh ||
            OutstandingOperationPresentation.SelectTask(fresh, entry.EnvironmentId, entry.Target) is null) &&
        (entry.LastErrorCode is "ENVIRONMENT_NOT_OWNED" or "UNMANAGED_WSL_DISTRIBUTION" ||
            entry.LastInspection is { } inspection && CanReviewClaim(inspection));
}
