/*
 * Stateless checks over JSON maintenance records decide when the native installer may trust or act
 * on them. MatchesBoundTask ties a record to one operation id and target. IsOlderObservation
 * builds on it to spot stale updates by sequence number. CompletionMatches checks that a completed
 * record and an environment inspection agree with the submitted plan. CanMutate gates cancel and
 * resume requests on connection, busy state and the record's own presentation rules.
 */
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>Deterministic native gates around daemon-owned maintenance records.</summary>
public static class InstallerOperationPolicy
{
    /// <summary>Compare the target fields used for native-operation ownership.</summary>
    public static bool MatchesBoundTask(JsonElement record, string operationId, JsonElement target)
    {
        string Field(JsonElement value, string key) => MaintenancePresentation.Text(value, key);
        // For ssh, a positive integer port is used and a missing or invalid one counts as 22, so
        // an explicit 22 equals an absent port. Any other transport yields 0, which makes the port
        // irrelevant.
        int Port(JsonElement value) => Field(value, "transport") == "ssh" &&
            value.TryGetProperty("port", out var port) && port.TryGetInt32(out int number) && number > 0 ? number :
            Field(value, "transport") == "ssh" ? 22 : 0;
        // A record without plan.target can never be bound to an operation.
        if (!record.TryGetProperty("plan", out var plan) || !plan.TryGetProperty("target", out var actual)) return false;
        // The plan's operation id, six target fields compared as text, and the effective port must
        // all agree.
        return Field(plan, "operationId") == operationId &&
            new[] { "id", "transport", "host", "user", "hostKey", "platform" }.All(key => Field(actual, key) == Field(target, key)) &&
            Port(actual) == Port(target);
    }

    /// <summary>Return true when an incoming observation is older than current progress.</summary>
    public static bool IsOlderObservation(JsonElement current, JsonElement incoming)
    {
        // Non-object input, or a record bound to a different operation or target, is never
        // reported as older, so this check cannot discard it as stale.
        if (current.ValueKind != JsonValueKind.Object ||
            incoming.ValueKind != JsonValueKind.Object ||
            !current.TryGetProperty("plan", out var plan) ||
            !plan.TryGetProperty("target", out var target) ||
            !MatchesBoundTask(incoming, MaintenancePresentation.Text(plan, "operationId"), target)) return false;
        // Both sequences must read as unsigned 64-bit integers, and only a strictly smaller
        // incoming value counts as older; an equal or missing sequence returns false.
        return current.TryGetProperty("sequence", out var currentSequence) && currentSequence.TryGetUInt64(out ulong currentValue) &&
            incoming.TryGetProperty("sequence", out var incomingSequence) && incomingSequence.TryGetUInt64(out ulong incomingValue) &&
            incomingValue < currentValue;
    }

    /// <summary>Verify that a durable completion result matches the submitted state plan.</summary>
    public static bool CompletionMatches(JsonElement record, JsonElement inspection)
    {
        string Field(JsonElement value, string key) => MaintenancePresentation.Text(value, key);
        // The environment revision must strictly exceed the plan's expected revision (expected 7
        // needs at least 8). The environment must be owned by dallaren-maintenance, its targetId
        // must match the inspected target, that target must match the plan's, and its last
        // operation must be this plan's.
        if (Field(record, "state") != "completed" || !record.TryGetProperty("plan", out var plan) ||
            !inspection.TryGetProperty("environment", out var environment) ||
            environment.ValueKind != JsonValueKind.Object || !inspection.TryGetProperty("target", out var target) ||
            !plan.TryGetProperty("target", out var expectedTarget) ||
            Field(target, "id") != Field(expectedTarget, "id") || Field(environment, "targetId") != Field(target, "id") ||
            Field(environment, "id") != Field(plan, "environmentId") ||
            Field(environment, "owner") != "dallaren-maintenance" ||
            Field(environment, "lastOperationId") != Field(plan, "operationId") ||
            !environment.TryGetProperty("revision", out var revision) || !revision.TryGetUInt64(out ulong currentRevision) ||
            !plan.TryGetProperty("expectedEnvironmentRevision", out var expectedRevision) ||
            !expectedRevision.TryGetUInt64(out ulong previousRevision) || currentRevision <= previousRevision ||
            !environment.TryGetProperty("modules", out var modules) ||
            modules.ValueKind != JsonValueKind.Object || !plan.TryGetProperty("modules", out var moduleIds))
            return false;
        // A missing or non-array moduleStatus becomes empty, so any installed module then fails
        // the check below.
        JsonElement[] statuses = inspection.TryGetProperty("moduleStatus", out var values) &&
            values.ValueKind == JsonValueKind.Array ? [.. values.EnumerateArray()] : [];
        // Every installed module, not just the planned ones, needs a status entry with the same
        // version in a healthy or configuration-required state.
        foreach (JsonProperty installed in modules.EnumerateObject())
        {
            JsonElement status = statuses.FirstOrDefault(value => Field(value, "id") == installed.Name);
            if (status.ValueKind != JsonValueKind.Object || Field(status, "version") != Field(installed.Value, "version") ||
                Field(status, "state") is not ("healthy" or "configuration-required")) return false;
        }
        // A remove plan passes only when each listed module is absent. Any other action needs each
        // listed module present with the plan's releaseId and a matching, acceptable status.
        foreach (JsonElement id in moduleIds.EnumerateArray())
        {
            // A JSON null id becomes an empty name.
            string name = id.GetString() ?? "";
            bool present = modules.TryGetProperty(name, out var module);
            if (Field(plan, "action") == "remove")
            {
                if (present) return false;
                continue;
            }
            if (!present || Field(module, "releaseId") != Field(plan, "releaseId")) return false;
            JsonElement status = statuses.FirstOrDefault(value => Field(value, "id") == name);
            if (status.ValueKind != JsonValueKind.Object ||
                Field(status, "version") != Field(module, "version") ||
                Field(status, "state") is not ("healthy" or "configuration-required")) return false;
        }
        return true;
    }

    /// <summary>Return whether a token-bound mutating status request is currently safe.</summary>
    public static bool CanMutate(JsonElement record, bool connected, bool busy, string method) =>
        connected && !busy && (method == "Cancel" ? WorkflowOperationPresentation.CanCancel(record) : MaintenancePresentation.CanResume(record));
}
