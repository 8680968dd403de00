/*
 * Reads runtime maintenance and startup status from coordinator JSON and maps them to display
 * keys. Read accepts the runtimeMaintenance projection only when its fields are well formed and
 * agree with the target and any environment block, and returns null otherwise.
 * RuntimeStartupPresentation maps startup flags and the operation state to localization keys.
 */
using System.Text.Json;

namespace DallaRen.Installer;

public sealed record RuntimeMaintenanceInfo(string Owner,string OperationId,string Action,string State,string EnvironmentId,string TargetId);

public static class RuntimeMaintenancePresentation
{
    /// <summary>
    /// Checks only that the property exists, whatever its value kind.
    /// </summary>
    public static bool HasProjection(JsonElement inspection) =>
        inspection.ValueKind == JsonValueKind.Object && inspection.TryGetProperty("runtimeMaintenance", out _);
    /// <summary>
    /// Can be true even when Read returns null, for example when the capability is advertised but
    /// the projection is missing or malformed.
    /// </summary>
    public static bool IsMaintenanceInspection(JsonElement inspection) =>
        HasProjection(inspection) || MaintenancePresentation.HasCapability(inspection, "runtime-maintenance-active");
    public static RuntimeMaintenanceInfo? Read(JsonElement inspection)
    {
        if (!HasProjection(inspection) || !inspection.TryGetProperty("target", out var target) ||
            target.ValueKind != JsonValueKind.Object) return null;
        // GetProperty cannot throw here because HasProjection has just confirmed the property
        // exists.
        var metadata = inspection.GetProperty("runtimeMaintenance");
        if (metadata.ValueKind != JsonValueKind.Object) return null;
        var owner=Text("owner"); var operation=Text("operationId");
        var action=Text("action"); var state=Text("state");
        var environment=Text("environmentId"); var targetId=Text("targetId");
        // Owner, action and state must be known values, the three ids must be valid identifiers,
        // and the target must be a WSL target whose id matches targetId.
        if (owner != "dallaren-maintenance" || !Identifier(operation) || !Identifier(environment) ||
            !Identifier(targetId) || action is not ("backup" or "rebuild" or "uninstall") ||
            state is not ("queued" or "running" or "needs-recovery" or "needs-activation" or "completed") ||
            MaintenancePresentation.Text(target,"transport") != "wsl" ||
            MaintenancePresentation.Text(target,"id") != targetId) return null;
        // A record marked with an external backend is not treated as this maintenance.
        if (inspection.TryGetProperty("externalBackend", out var external) &&
            external.ValueKind == JsonValueKind.True) return null;
        // The environment block is optional. When it is present as an object, its owner, id and
        // targetId must all match the projection.
        if (inspection.TryGetProperty("environment", out var env) && env.ValueKind == JsonValueKind.Object &&
            (MaintenancePresentation.Text(env,"owner") != owner ||
             MaintenancePresentation.Text(env,"id") != environment ||
             MaintenancePresentation.Text(env,"targetId") != targetId)) return null;
        return new RuntimeMaintenanceInfo(owner,operation,action,state,environment,targetId);
        // Only string values are read, and any other kind or a missing key becomes "", which then
        // fails the identifier or value checks.
        string Text(string key) => metadata.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";
    }
    /// <summary>
    /// Allows 1 to 200 characters drawn from ASCII letters, ASCII digits, '-', '.' and '_'.
    /// </summary>
    static bool Identifier(string value) => value.Length is > 0 and <= 200 &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
}

public static class RuntimeStartupPresentation
{
    /// <summary>
    /// Only the JSON literal true counts, so the string "true" or the number 1 reads as false.
    /// </summary>
    public static bool Flag(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var flag) &&
        flag.ValueKind == JsonValueKind.True;
    public static bool Registered(JsonElement? value) => value is { } record && Flag(record, "registered");
    /// <summary>
    /// Observation requires a registered, running runtime with no intentional stop, a completed
    /// operation and no host failure code.
    /// </summary>
    public static bool CanObserve(JsonElement value) =>
        Flag(value,"registered") && Flag(value,"runtimeRunning") && !Flag(value,"intentionalStop") &&
        MaintenancePresentation.Text(value,"operationState") == "completed" &&
        MaintenancePresentation.Text(value,"hostFailureCode").Length == 0;
    /// <summary>
    /// A host failure outranks everything. Then operationState is checked, then the flags. For
    /// example, state "completed" with runtimeRunning false and no intentional stop gives
    /// NotRunning.
    /// </summary>
    public static string StateKey(JsonElement value)
    {
        if (MaintenancePresentation.Text(value,"hostFailureCode").Length > 0) return "installerRuntimeStartupHostFailed";
        return MaintenancePresentation.Text(value,"operationState") switch
        {
            "failed" => "installerRuntimeStartupRecovery",
            "starting" => "installerRuntimeStartupStarting",
            "stopping" => "installerRuntimeStartupStopping",
            _ when Flag(value,"intentionalStop") => "installerRuntimeStartupStopped",
            _ when !Flag(value,"runtimeRunning") => "installerRuntimeStartupNotRunning",
            _ => "installerRuntimeStartupCheckHealth"
        };
    }
    /// <summary>
    /// A settings mismatch wins first. Then an intentional stop with login enabled gives Paused,
    /// login disabled gives Manual whether or not the runtime was stopped, and everything else
    /// gives Enabled.
    /// </summary>
    public static string SettingKey(JsonElement value) =>
        Flag(value,"settingsMatch")
            ? Flag(value,"intentionalStop") && Flag(value,"loginEnabled")
                ? "installerRuntimeStartupPaused"
                : !Flag(value,"loginEnabled")
                    ? "installerRuntimeStartupManual"
                    : "installerRuntimeStartupEnabled"
            : "installerRuntimeStartupMismatch";
}
