/*
 * Turns runtime host, service inspection, lifecycle and network JSON snapshots into what the
 * installer's services page shows: localization keys, a status summary, the allowed lifecycle
 * commands and a list of problems. Whenever a registered runtime host is supplied, its state is
 * checked before the inspection, so host startup, shutdown and failure outweigh module
 * diagnostics. Inspection data only counts when the caller marks it fresh, which Fresh decides
 * from the observation time and StaleAfter. PageActions builds on ToggleAction, Services and
 * CanShutDown, and Problems reuses NetworkKey for network entries.
 */
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>Maps runtime host and service lifecycle state to localization keys,
/// available actions and problem entries.</summary>
public static class ServiceLifecyclePresentation
{
    /// <summary>
    /// True only when the read did not fail and the observation exists, is not in the future and is
    /// at most StaleAfter old; with a 45 second limit, a value seen 40 seconds ago is fresh, one
    /// seen 50 seconds ago is not, and one stamped a second ahead of now is not.
    /// </summary>
    public static bool Fresh(DateTimeOffset? observed, DateTimeOffset now, bool failed)
        => !failed && observed is not null && observed <= now && now - observed.Value <= StaleAfter;

    /// <summary>
    /// Runtime states that describe stopping, shutdown, transitions or host failure decide the key
    /// before freshness is looked at; only when none match does fresh win over failed, and with
    /// neither the monitor stays pending.
    /// </summary>
    public static string MonitorKey(JsonElement? runtime, bool fresh, bool failed)
    {
        var state = runtime is { } value
            ? HomeStatusPresentation.LocalRuntimeStatus(value)
            : null;
        return state switch
        {
            "installerRuntimeStartupNotRunning" or
            "installerHomeRuntimeShutDown" or
            "installerServicesIntentionallyStopped" => "installerServicesMonitorStopped",
            "installerHomeServicesStarting" or
            "installerHomeServicesStopping" => "installerServicesMonitorChanging",
            "installerRuntimeStartupHostFailed" or
            "installerRuntimeStartupRecovery" => "installerServicesMonitorBlocked",
            _ when fresh => "installerServicesMonitorUpdated",
            _ when failed => "installerServicesMonitorDisconnected",
            _ => "installerServicesMonitorPending"
        };
    }

    /// <summary>
    /// Anything other than the two known states, including an empty string, maps to the unknown
    /// key.
    /// </summary>
    public static string NetworkKey(string state) => state switch
    {
        "checked" => "installerServicesNetworkClear",
        "blocked" => "installerServicesNetworkBlocked",
        _ => "installerServicesNetworkUnknown"
    };

    /// <summary>
    /// Throws for any other value, so callers may only pass the four commands that PageActions can
    /// return.
    /// </summary>
    public static string ActionKey(string action) => action switch
    {
        "start" => "installerServicesStart",
        "stop" => "installerServicesStop",
        "restart" => "installerServicesRestart",
        "shutdown" => "installerRuntimeShutdown",
        _ => throw new ArgumentOutOfRangeException(nameof(action))
    };

    /// <summary>
    /// Needs an exact "service-lifecycle-v1" string in a "capabilities" array; a missing, non-array
    /// or differently typed property gives false rather than an error.
    /// </summary>
    public static bool Supported(JsonElement inspection)
        => inspection.ValueKind == JsonValueKind.Object &&
           inspection.TryGetProperty("capabilities", out var caps) &&
           caps.ValueKind == JsonValueKind.Array &&
           caps.EnumerateArray().Any(v => v.ValueKind == JsonValueKind.String &&
               v.GetString() == "service-lifecycle-v1");

    /// <summary>
    /// Both conditions must hold: the flag has to be a JSON true (not a string) and the observed
    /// state has to be "stopped".
    /// </summary>
    public static bool IntentionallyStopped(JsonElement? status)
        => status is { ValueKind: JsonValueKind.Object } value &&
           value.TryGetProperty("intentionalStop", out var intent) &&
           intent.ValueKind == JsonValueKind.True &&
           MaintenancePresentation.Text(value, "observedState") == "stopped";

    /// <summary>Chooses the lifecycle command for the current state; a registered
    /// runtime host takes precedence over the inspection.</summary>
    public static string ToggleAction(JsonElement? runtime, JsonElement? inspection)
    {
        if (runtime is { } host && RuntimeStartupPresentation.Registered(host))
        {
            var operation = MaintenancePresentation.Text(host, "operationState");
            // An operation in progress is returned as it is rather than as a command, which
            // PageActions reads as "offer nothing".
            if (operation is "starting" or "stopping")
                return operation;
            if (RuntimeStartupPresentation.Flag(host, "intentionalStop") ||
                !RuntimeStartupPresentation.Flag(host, "runtimeRunning"))
                return "start";
        }
        // With no host decision and no inspection object, starting is the only sensible offer.
        if (inspection is not { ValueKind: JsonValueKind.Object } value)
            return "start";
        if (value.TryGetProperty("serviceLifecycle", out var lifecycle) &&
            lifecycle.ValueKind == JsonValueKind.Object)
        {
            if (IntentionallyStopped(lifecycle))
                return "start";
            var observed = MaintenancePresentation.Text(lifecycle, "observedState");
            // A partially running service is treated like a stopped one, so the user is offered
            // start, not stop.
            if (observed is "stopped" or "partial")
                return "start";
            if (observed == "running")
                return "stop";
        }
        // With no usable lifecycle state, module diagnostics decide: any unavailable module gives
        // "start", otherwise at least one module gives "stop"; for states healthy and unavailable
        // the result is "start", and an empty list also gives "start".
        var modules = MaintenancePresentation.Diagnostics(value).Select(module => module.State).ToArray();
        if (modules.Contains("unavailable"))
            return "start";
        return modules.Length > 0 ? "stop" : "start";
    }

    public static Summary Summarize(
        JsonElement? runtime,
        JsonElement? inspection,
        JsonElement? lifecycle,
        bool fresh,
        bool readFailed)
    {
        if (runtime is { } host && RuntimeStartupPresentation.Registered(host))
        {
            // A non-empty host failure code wins over every operation state and flag below it.
            if (MaintenancePresentation.Text(host, "hostFailureCode").Length > 0)
                return new Summary(StatusKind.Caution, "installerRuntimeStartupHostFailed", []);
            switch (MaintenancePresentation.Text(host, "operationState"))
            {
                case "failed":
                    return new Summary(StatusKind.Caution, "installerRuntimeStartupRecovery", []);
                case "starting":
                    return new Summary(StatusKind.Running, "installerRuntimeStartupStarting", []);
                case "stopping":
                    return new Summary(StatusKind.Running, "installerRuntimeStartupStopping", []);
            }
            // An intentional stop while the runtime still reports running shows as services
            // stopped; if the runtime is down too, it shows as a full shutdown.
            if (RuntimeStartupPresentation.Flag(host, "intentionalStop"))
                return new Summary(
                    StatusKind.Info,
                    RuntimeStartupPresentation.Flag(host, "runtimeRunning")
                        ? "installerRuntimeStartupStopped"
                        : "installerHomeRuntimeShutDown",
                    []);
            if (!RuntimeStartupPresentation.Flag(host, "runtimeRunning"))
                return new Summary(StatusKind.Info, "installerRuntimeStartupNotRunning", []);
        }
        // A failed read is reported before freshness is checked, so failure is never hidden behind
        // the pending state.
        if (readFailed)
            return new Summary(StatusKind.Caution, "installerServicesSummaryUnknown", []);
        if (!fresh || inspection is not { } value)
            return new Summary(StatusKind.Pending, "installerServicesSummaryPending", []);
        // The lifecycle snapshot is passed apart from the inspection, and an intentional stop
        // there overrides any module diagnostics.
        if (IntentionallyStopped(lifecycle))
            return new Summary(StatusKind.Info, "installerRuntimeStartupStopped", []);
        var modules = MaintenancePresentation.Diagnostics(value);
        // The ids of unavailable modules go into Summary.Modules so the message can name them.
        var unavailable = modules.Where(m => m.State == "unavailable").Select(m => m.Id).ToArray();
        if (unavailable.Length > 0)
            return new Summary(StatusKind.Caution, "installerHomeModulesNotRunning", unavailable);
        if (modules.Any(m => m.State == "needs-activation"))
            return new Summary(StatusKind.Caution, "installerHomeNeedsActivation", []);
        if (modules.Any(m => m.State == "configuration-required"))
            return new Summary(StatusKind.Caution, "installerHomeConfigurationRequired", []);
        // An empty module list never counts as healthy; it falls through to the unknown summary.
        if (modules.Count > 0 && modules.All(m => m.State == "healthy"))
            return new Summary(StatusKind.Success, "installerServicesSummaryRunning", []);
        return new Summary(StatusKind.Caution, "installerServicesSummaryUnknown", []);
    }

    public static IReadOnlyList<string> PageActions(
        JsonElement? runtime,
        JsonElement? inspection,
        bool fresh)
    {
        // A stale inspection is dropped here, so the toggle then depends only on the host, or
        // falls back to "start".
        var toggle = ToggleAction(runtime, fresh ? inspection : null);
        if (toggle is "starting" or "stopping")
            return [];
        var actions = Services(runtime, inspection, fresh, toggle);
        // Shutdown is always appended after the service commands.
        var shutdown = CanShutDown(runtime) ? new[] { "shutdown" } : [];
        return [.. actions, .. shutdown];
    }

    public static bool CanShutDown(JsonElement? runtime)
    {
        var running = runtime is { } host &&
            RuntimeStartupPresentation.Registered(host) &&
            RuntimeStartupPresentation.Flag(host, "runtimeRunning");
        if (!running)
            return false;
        // Reaching this line means running was true, which needs runtime to have a value.
        var operation = MaintenancePresentation.Text(runtime!.Value, "operationState");
        return operation is not ("starting" or "stopping");
    }

    private static IReadOnlyList<string> Services(
        JsonElement? runtime,
        JsonElement? inspection,
        bool fresh,
        string toggle)
    {
        // A registered host that is intentionally stopped or not running makes the module state
        // unreliable, so restart is held back.
        var ambiguous = runtime is { } host &&
            RuntimeStartupPresentation.Registered(host) &&
            (RuntimeStartupPresentation.Flag(host, "intentionalStop") ||
                !RuntimeStartupPresentation.Flag(host, "runtimeRunning"));
        // With stale data and no host hint, the state is unknown, so all three commands are
        // offered.
        if (!fresh && !ambiguous)
            return ["start", "stop", "restart"];
        if (toggle == "stop")
            return ["stop", "restart"];
        // For example, a fresh inspection with one healthy module and no ambiguous host gives
        // start and restart; if every module is unavailable, only start is offered.
        var hasModule = fresh && inspection is { } value &&
            MaintenancePresentation.Diagnostics(value).Any(m => m.State != "unavailable");
        return hasModule && !ambiguous ? ["start", "restart"] : ["start"];
    }

    public static IReadOnlyList<Problem> Problems(
        JsonElement? runtime,
        JsonElement? lifecycle,
        JsonElement? network,
        bool fresh,
        string shown = "")
    {
        var result = new List<Problem>();
        // Entries with a non-empty code are added once per code, while entries with an empty code
        // are never merged.
        void Add(string code, string title, string help, string detail = "")
        {
            if (result.Any(p => p.Code == code && code.Length > 0)) return;
            result.Add(new Problem(code, title, help, detail));
        }

        if (runtime is { } host && RuntimeStartupPresentation.Registered(host))
        {
            // The host failure code and error code are both reported, but if they are equal, the
            // second is dropped by Add.
            foreach (var code in new[]
                     {
                         MaintenancePresentation.Text(host, "hostFailureCode"),
                         MaintenancePresentation.Text(host, "errorCode")
                     }.Where(c => c.Length > 0))
                Add(code, "installerRuntimeStartupFailedTitle", "installerRuntimeStartupFailedHelp");
        }
        if (fresh && lifecycle is { ValueKind: JsonValueKind.Object } status)
        {
            var code = MaintenancePresentation.Text(status, "errorCode");
            // A failed or applying operation is reported even without an error code, and then it
            // gets an empty code.
            if (code.Length > 0 ||
                MaintenancePresentation.Text(status, "operationState") is "failed" or "applying")
                Add(code, "installerServicesRecoveryTitle", "installerServicesRecoveryHelp");
        }
        if (fresh && network is { ValueKind: JsonValueKind.Object } connection)
        {
            var state = MaintenancePresentation.Text(connection, "state");
            // A blocked network is always reported; another unchecked state, such as "unknown",
            // appears only while no runtime or lifecycle problem has been added yet.
            if (state != "checked" && (state == "blocked" || result.Count == 0))
            {
                var issues = connection.TryGetProperty("issues", out var values) &&
                    values.ValueKind == JsonValueKind.Array
                    ? values.EnumerateArray().ToArray()
                    : [];
                // Without issue details, a single generic entry with an empty code stands for the
                // network state.
                if (issues.Length == 0)
                    Add("", NetworkKey(state), "");
                foreach (var issue in issues)
                    Add(
                        MaintenancePresentation.Text(issue, "code"),
                        NetworkKey(state),
                        "",
                        MaintenancePresentation.Text(issue, "detail"));
            }
        }
        // Removes the problem whose code matches the one already shown elsewhere; entries with an
        // empty code stay, so the default empty shown removes nothing.
        return result.Where(p => p.Code.Length == 0 || p.Code != shown).ToArray();
    }

    /// <summary>
    /// Needs an "environment" object whose owner is exactly "dallaren-maintenance" and whose
    /// "modules" object has at least one property.
    /// </summary>
    public static bool Owned(JsonElement inspection)
        => inspection.ValueKind == JsonValueKind.Object &&
           inspection.TryGetProperty("environment", out var environment) &&
           environment.ValueKind == JsonValueKind.Object &&
           MaintenancePresentation.Text(environment, "owner") == "dallaren-maintenance" &&
           environment.TryGetProperty("modules", out var modules) &&
           modules.ValueKind == JsonValueKind.Object &&
           modules.EnumerateObject().Any();

    public sealed record Summary(StatusKind Kind, string Key, IReadOnlyList<string> Modules);
    public sealed record Problem(string Code, string Title, string Help, string Detail = "");
    public static readonly TimeSpan MonitorInterval = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan MonitorDeadline = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Fresh treats observations older than this as stale.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(45);
}
