/*
 * Converts release metadata, environment inspection and plan-summary JSON into presentation
 * records, and checks incoming progress messages. Catalog merges the release's module list with
 * the installed versions by id, then appends installed modules that the release lacks.
 * ProductPlanPresentation.Parse reads a plan summary and fails when required members are missing.
 * ProgressSample.Parse returns a sample only when it passes every shape and range check, and null
 * otherwise.
 */
using System.Text.Json;

namespace DallaRen.Installer;
public static class ProductPlanPresentation
{
    public static IReadOnlyList<ProductModule> Catalog(JsonElement release, JsonElement inspection)
    {
        // Ordinal map from installed module id to version. Each release module removes its own
        // entry, so whatever is left after the loop was installed locally but is absent from the
        // release.
        var installed = new Dictionary<string, string>(StringComparer.Ordinal);
        if (inspection.ValueKind == JsonValueKind.Object && inspection.TryGetProperty("environment", out var env)
            && env.ValueKind == JsonValueKind.Object && env.TryGetProperty("modules", out var mods)
            && mods.ValueKind == JsonValueKind.Object)
            foreach (var m in mods.EnumerateObject()) installed[m.Name] = MaintenancePresentation.Text(m.Value, "version");
        var modules = new List<ProductModule>();
        // The platform is empty when inspection has no target, and then every release module
        // counts as supported.
        string platform = inspection.ValueKind == JsonValueKind.Object && inspection.TryGetProperty("target", out var target)
            ? MaintenancePresentation.Text(target, "platform") : "";
        if (release.ValueKind == JsonValueKind.Object && release.TryGetProperty("modules", out var mv) && mv.ValueKind == JsonValueKind.Array)
            foreach (var entry in mv.EnumerateArray())
            {
                // Release entries without an id are skipped.
                string id = MaintenancePresentation.Text(entry, "id"); if (id.Length == 0) continue;
                // Label and description keys come from the local module list when the id matches;
                // otherwise the label falls back to the id and the description key is empty.
                var local = MaintenancePresentation.Modules.FirstOrDefault(value => value.Id == id);
                // Example: platform "a" with platforms ["b"] gives unsupported and the reason
                // "unsupported-platform". An entry with no platforms array gives an empty list, so
                // it is unsupported whenever a platform is known.
                bool supported = platform.Length == 0 || Strings(entry, "platforms").Contains(platform, StringComparer.Ordinal);
                modules.Add(new ProductModule(id, local?.LabelKey ?? id, local?.DescriptionKey ?? "", MaintenancePresentation.Text(entry, "version"),
                    installed.GetValueOrDefault(id, ""), Strings(entry, "dependsOn"), supported, supported ? "" : "unsupported-platform")
                { Recommended = Strings(entry, "recommended") });
                installed.Remove(id);
            }
        // Modules left over have no available version and no dependencies, and are marked
        // unsupported with "resource-unavailable".
        foreach (var (id, version) in installed)
        {
            var local = MaintenancePresentation.Modules.FirstOrDefault(value => value.Id == id);
            modules.Add(new ProductModule(id, local?.LabelKey ?? id, local?.DescriptionKey ?? "", "", version, Array.Empty<string>(), false, "resource-unavailable"));
        }
        return modules;
    }

    public static ProductPlanSummary Parse(JsonElement summary)
    {
        string id = MaintenancePresentation.Text(summary, "operationId");
        // Only operationId and target are checked here. The GetProperty and Get calls below throw
        // their own exceptions when changes, counts or flags are missing or have the wrong kind.
        if (id.Length == 0 || !summary.TryGetProperty("target", out var target)) throw new JsonException("PLAN_SUMMARY_INVALID");
        var changes = new List<ProductPlanChange>();
        foreach (var change in summary.GetProperty("changes").EnumerateArray())
            changes.Add(new(MaintenancePresentation.Text(change, "id"), MaintenancePresentation.Text(change, "fromVersion"), MaintenancePresentation.Text(change, "toVersion"),
                MaintenancePresentation.Text(change, "kind"), Strings(change, "requiredBy")));
        // Clone keeps the target usable after the source JsonDocument is disposed.
        return new(id, target.Clone(), changes, summary.GetProperty("resourcesBytes").GetInt64(), summary.GetProperty("resourceCount").GetInt32(),
            summary.GetProperty("requiresBackup").GetBoolean(), summary.GetProperty("serviceInterruption").GetBoolean(), MaintenancePresentation.Text(summary, "permission"), summary.GetProperty("noChanges").GetBoolean())
        {
            AiRuns = AiRunsNotice.Read(summary),
            RemovalDataPolicy = MaintenancePresentation.Text(summary, "removalDataPolicy"),
            RemovalData = summary.TryGetProperty("removalData", out var scopes) && scopes.ValueKind == JsonValueKind.Array
                ? scopes.EnumerateArray().Select(scope => new ModuleDataScope(MaintenancePresentation.Text(scope, "moduleId"), Strings(scope, "directories"), Strings(scope, "databases"))).ToArray()
                : Array.Empty<ModuleDataScope>()
        };
    }

    /// <summary>
    /// Non-string items are dropped, and a missing or non-array member gives an empty array, so
    /// callers never get null.
    /// </summary>
    static string[] Strings(JsonElement parent, string name) => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
        ? value.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.String).Select(value => value.GetString()!).ToArray() : Array.Empty<string>();
}

public sealed record ProgressSample(string OperationId, string Stage, string Attempt, long Sequence, long ElapsedMs, long Completed, long? Total, string Unit = "bytes", string State = "running", string Artifact = "", DateTimeOffset? At = null, string Scope = "item")
{
    public long? Processed { get; init; }
    public int Active { get; init; }
    public long ItemsDone { get; init; }
    public long ItemsTotal { get; init; }
    public int PhaseIndex { get; init; }
    public int PhaseCount { get; init; }
    public int? Overall { get; init; }
    [System.Text.Json.Serialization.JsonIgnore] public string Source { get; init; } = "";
    [System.Text.Json.Serialization.JsonIgnore] public bool Preliminary { get; init; }
    /// <summary>
    /// Falls back to OperationId when no Source was set.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Producer => Source.Length > 0 ? Source : OperationId;
    /// <summary>
    /// Phases are either absent (both zero) or have an index from 1 to PhaseCount, with PhaseCount
    /// at most 64. Overall must be null or between 0 and 10000.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Bounded => (Processed is null || Processed >= 0) && Active is >= 0 and <= 64
        && ItemsDone >= 0 && ItemsTotal >= 0 && ItemsDone <= ItemsTotal
        && ((PhaseIndex == 0 && PhaseCount == 0) || (PhaseIndex >= 1 && PhaseIndex <= PhaseCount && PhaseCount <= 64))
        && Overall is null or >= 0 and <= 10000;
    public static ProgressSample? Parse(System.Text.Json.JsonElement value)
    {
        try
        {
            // Only objects whose type is "progress" are deserialized, and property names match
            // without regard to case.
            var sample = value.ValueKind == System.Text.Json.JsonValueKind.Object && value.TryGetProperty("type", out var type) && type.GetString() == "progress"
                ? System.Text.Json.JsonSerializer.Deserialize<ProgressSample>(value.GetRawText(), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) : null;
            // Requires non-empty ids, a Sequence of at least 1, a unit of bytes or items, and
            // length caps of 96 for stage and attempt and 256 for artifact. Total is not compared
            // with Completed.
            return sample is { OperationId.Length: > 0, Stage.Length: > 0, Attempt.Length: > 0, Completed: >= 0, ElapsedMs: >= 0, Sequence: > 0, Unit: "bytes" or "items" }
                && sample.Bounded && sample.Stage.Length <= 96 && (sample.Artifact?.Length ?? 0) <= 256 && sample.Attempt.Length <= 96 ? sample : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
