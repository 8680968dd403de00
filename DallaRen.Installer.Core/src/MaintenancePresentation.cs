/*
 * Reads inspection, update-resolution and operation-record JSON into typed offers, backups and
 * diagnostics plus yes/no decisions, and builds the configuration and apply payloads.
 * MaintenanceUpdateOffer checks a self-update offer before returning it. MaintenanceDraft ties an
 * accepted plan to a revision counter, so bumping the counter makes older reviews and plan
 * acceptances fail. MaintenancePresentation is stateless. Most of its readers treat missing or
 * wrongly typed fields as an empty string, an empty list or false, through Text. The order of
 * Modules sets each module's rank and so the order of the diagnostics.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
namespace DallaRen.Installer;

public sealed record MaintenanceUpdateOffer(string Channel, string InstalledRevision, string RequiredRevision, string OfferedRevision, string InstallerVersion)
{
    /// <summary>
    /// Returns null when the resolution is not an object or has no maintenanceUpdate property.
    /// Otherwise the nested value goes to FromUpdate.
    /// </summary>
    public static MaintenanceUpdateOffer? Parse(JsonElement resolution)
    {
        if (resolution.ValueKind != JsonValueKind.Object ||
            !resolution.TryGetProperty("maintenanceUpdate", out var update)) return null;
        return FromUpdate(update);
    }

    /// <summary>
    /// Needs an installer object. The five fields are read through Text, so a missing or null field
    /// becomes "" and then fails its check below.
    /// </summary>
    public static MaintenanceUpdateOffer? FromUpdate(JsonElement update)
    {
        if (update.ValueKind != JsonValueKind.Object ||
            !update.TryGetProperty("installer", out var installer) ||
            installer.ValueKind != JsonValueKind.Object) return null;
        var offer = new MaintenanceUpdateOffer(
            MaintenancePresentation.Text(update, "channel"),
            MaintenancePresentation.Text(update, "installedRevision"),
            MaintenancePresentation.Text(update, "requiredRevision"),
            MaintenancePresentation.Text(update, "offeredRevision"),
            MaintenancePresentation.Text(installer, "version"));
        // The Version comparison is reached only after all three revisions pass IsRevision,
        // because && short-circuits. Version compares part by part as numbers, so an offer of 1.10
        // meets a requirement of 1.9, while 1.2 against 1.3 returns null.
        return ReleaseTierPolicy.IsChannel(offer.Channel) &&
               MaintenanceSelfUpdatePolicy.IsRevision(offer.InstalledRevision) &&
               MaintenanceSelfUpdatePolicy.IsRevision(offer.RequiredRevision) &&
               MaintenanceSelfUpdatePolicy.IsRevision(offer.OfferedRevision) &&
               offer.InstallerVersion.Length > 0 &&
               Version.Parse(offer.OfferedRevision) >= Version.Parse(offer.RequiredRevision)
            ? offer
            : null;
    }
}

public sealed record PreparedToolUpdate(string Executable, string Sha256, long Size, string OfferedRevision, string InstallerVersion);

/// <summary>
/// Guards a plan with a revision counter. Review captures the current revision. Accept and
/// IsCurrent succeed only while that number is unchanged, and Invalidate moves it on.
/// </summary>
public sealed class MaintenanceDraft
{
    private int revision;
    public int Revision => Volatile.Read(ref revision);
    public JsonElement? Plan { get; private set; }
    public bool IsCurrent(int expectedRevision) => expectedRevision == Volatile.Read(ref revision);
    public MaintenanceReview Review() => new(this, Revision);
    /// <summary>
    /// Starts empty. Stamp replaces the whole array and does not merge, so calling Stamp with no
    /// arguments clears it.
    /// </summary>
    private (StaleInputChange Change, object? Reviewed, object? Current)[] stamps = [];
    /// <summary>
    /// Each reviewed input beside its value at the latest check, so a refusal names every input
    /// that moved, not only the first.
    /// </summary>
    public IReadOnlyList<(StaleInputChange Change, object? Reviewed, object? Current)> Stamps() => stamps;
    public void Stamp(params (StaleInputChange Change, object? Reviewed, object? Current)[] inputs) => stamps = inputs;
    public void Invalidate()
    {
        Plan = null;
        // Every call increments the counter, even when Plan was already null, so any review taken
        // before the call stops being current.
        Interlocked.Increment(ref revision);
    }
    public bool Accept(JsonElement plan, int expectedRevision)
    {
        // Refuses a plan when the revision moved since the caller's review, when the plan is not
        // an object, when it has no target, or when its operationId is empty or missing.
        if (expectedRevision != Revision ||
            plan.ValueKind != JsonValueKind.Object ||
            !plan.TryGetProperty("target", out _) ||
            MaintenancePresentation.Text(plan, "operationId").Length == 0) return false;
        // Clone detaches the element from its source JsonDocument, so Plan stays readable after
        // that document is disposed.
        Plan = plan.Clone();
        return true;
    }
}

public static class MaintenancePresentation
{
    /// <summary>
    /// The checks run in order. A non-object counts as external. A true externalBackend wins next,
    /// and a maintenance inspection then counts as owned. Otherwise the result is true only when an
    /// environment object exists and CanManageInspection rejects it, so an inspection with no
    /// environment gives false.
    /// </summary>
    public static bool IsExternalOrUnowned(JsonElement inspection)
    {
        if (inspection.ValueKind != JsonValueKind.Object) return true;
        if (inspection.TryGetProperty("externalBackend", out var external) &&
            external.ValueKind == JsonValueKind.True) return true;
        if (RuntimeMaintenancePresentation.IsMaintenanceInspection(inspection)) return false;
        return inspection.TryGetProperty("environment", out var environment) &&
               environment.ValueKind == JsonValueKind.Object &&
               !CanManageInspection(inspection);
    }
    /// <summary>
    /// The list position is the rank used by ModuleRank. IntegrationKeys are the server keys that
    /// Configuration writes. Modules with an empty key array accept a preference but change
    /// nothing.
    /// </summary>
    public static readonly IReadOnlyList<MaintenanceModule> Modules =
    [
        new("server", "installerCoreServer", "installerCoreServerDescription", []),
        new("alchemist", "installerAlchemist", "installerAlchemistDescription", []),
        new("speech", "installerSpeech", "installerSpeechDescription", ["VOICE_RUNTIME_ENABLED"]),
        new("literature-parser", "installerLiterature", "installerLiteratureDescription", ["LITERATURE_GROBID_ENABLED", "LITERATURE_OCR_ENABLED"]),
        new("web-search", "installerWebSearch", "installerWebSearchDescription", ["WEB_SEARCH_ENABLED"]),
        new("chemical-registry", "installerChemicalRegistry", "installerChemicalRegistryDescription", [])
    ];
    /// <summary>
    /// Unknown ids rank after every known module. "server" gives 0, "chemical-registry" gives 5,
    /// and any other id gives 6.
    /// </summary>
    public static int ModuleRank(string id)
    {
        for (var index = 0; index < Modules.Count; index++) if (Modules[index].Id == id) return index;
        return Modules.Count;
    }
    /// <summary>
    /// Returns "" for a non-object parent, a missing key or a JSON null. A string gives its
    /// unquoted value, a number its raw text such as "3", and an object its raw JSON.
    /// </summary>
    public static string Text(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var child) && child.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null ? child.ToString() : "";
    /// <summary>
    /// Needs an exact, case-sensitive match among the string items of capabilities. Items that are
    /// not strings are ignored.
    /// </summary>
    public static bool HasCapability(JsonElement inspection, string capability) =>
        inspection.ValueKind == JsonValueKind.Object && inspection.TryGetProperty("capabilities", out var values) && values.ValueKind == JsonValueKind.Array && values.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && item.GetString() == capability);
    /// <summary>
    /// Needs the maintenance owner marker, a non-empty environment id, and a non-empty target id
    /// equal to the environment's targetId. Inspections that pass IsMaintenanceInspection are
    /// excluded.
    /// </summary>
    public static bool CanManageInspection(JsonElement inspection) =>
        inspection.ValueKind == JsonValueKind.Object &&
        !RuntimeMaintenancePresentation.IsMaintenanceInspection(inspection) &&
        inspection.TryGetProperty("environment", out var environment) && inspection.TryGetProperty("target", out var target) &&
        Text(environment, "owner") == "dallaren-maintenance" && Text(environment, "id").Length > 0 &&
        Text(target, "id").Length > 0 && Text(environment, "targetId") == Text(target, "id");
    /// <summary>
    /// {"schema":3} gives "3" and {"schema":{"version":"2"}} gives "2". A string such as
    /// {"schema":"2"}, or any other kind, gives "".
    /// </summary>
    public static string Schema(JsonElement module)
    {
        if (module.ValueKind != JsonValueKind.Object || !module.TryGetProperty("schema", out var schema)) return "";
        return schema.ValueKind == JsonValueKind.Object ? Text(schema, "version") : schema.ValueKind == JsonValueKind.Number ? schema.ToString() : "";
    }
    public static IReadOnlyList<BackupSelection> Backups(JsonElement inspection)
    {
        var result = new List<BackupSelection>();
        // Entries without an id are skipped. A backup with no modules object still appears, with
        // no modules and nothing covered.
        if (inspection.ValueKind != JsonValueKind.Object || !inspection.TryGetProperty("backups", out var backups) || backups.ValueKind != JsonValueKind.Array) return result;
        foreach (var item in backups.EnumerateArray())
        {
            var id = Text(item, "id");
            if (id.Length == 0) continue;
            var modules = new List<BackupModule>();
            if (item.TryGetProperty("modules", out var values) && values.ValueKind == JsonValueKind.Object)
                foreach (var module in values.EnumerateObject()) modules.Add(new(module.Name, Text(module.Value, "version"), Schema(module.Value), Text(module.Value, "releaseId"), Text(module.Value, "infrastructureReleaseId")));
            // Keeps only string ids that also appear among the backup's modules, removes
            // duplicates and sorts them ordinally. ["web-search","server","server","gone"] with
            // modules server and web-search gives ["server","web-search"].
            var covered = item.TryGetProperty("coveredModules", out var coveredModules) && coveredModules.ValueKind == JsonValueKind.Array
                ? coveredModules.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).Where(v => modules.Any(m => m.Id == v)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray()
                : Array.Empty<string>();
            // Uppercase hex SHA-256 of the entry's raw JSON text. Any change in that text,
            // including spacing or key order, gives a different record value.
            var record = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item.GetRawText())));
            result.Add(new(id, Text(item, "createdAt"), Text(item, "environmentId"), record, covered, modules));
        }
        return result;
    }
    public static IReadOnlyList<ModuleDiagnostic> Diagnostics(JsonElement inspection)
    {
        var result = new List<ModuleDiagnostic>();
        if (inspection.ValueKind != JsonValueKind.Object || !inspection.TryGetProperty("moduleStatus", out var values) || values.ValueKind != JsonValueKind.Array) return result;
        foreach (var item in values.EnumerateArray())
        {
            var id = Text(item, "id");
            if (id.Length > 0) result.Add(new(id, Text(item, "version"), Text(item, "state"), Text(item, "code"), Text(item, "detail")));
        }
        // OrderBy is stable, so modules with the same rank, such as several unknown ids, keep
        // their input order after the known ones.
        return result.OrderBy(item => ModuleRank(item.Id)).ToList();
    }
    public static bool AnyModuleNotRunning(IEnumerable<ModuleDiagnostic> diagnostics) =>
        diagnostics.Any(item => item.State == "unavailable" && CoordinatorFailurePresentation.IsStartable(item.Code));
    public static bool UnfinishedOperation(JsonElement inspection)
    {
        // A missing or non-array operations value means nothing is unfinished.
        if (inspection.ValueKind != JsonValueKind.Object || !inspection.TryGetProperty("operations", out var values) || values.ValueKind != JsonValueKind.Array) return false;
        foreach (var operation in values.EnumerateArray())
        {
            var state = Text(operation, "state");
            var cancelSettled = operation.TryGetProperty("cancellationSettled", out var settled) && settled.ValueKind == JsonValueKind.True;
            // Completed and recovered operations are skipped, and so are cancelled ones whose
            // cancellation is settled. A cancelled operation without that flag is still checked
            // below.
            if (state is "completed" or "recovered" || (state == "cancelled" && cancelSettled)) continue;
            if (operation.TryGetProperty("recoveryOperationId", out var recovery) && recovery.ValueKind == JsonValueKind.String && recovery.GetString()!.Length > 0) return true;
            if (operation.TryGetProperty("plan", out var plan) && plan.ValueKind == JsonValueKind.Object && Text(plan, "recoveryOf").Length > 0) return true;
            if (operation.TryGetProperty("steps", out var steps) && steps.ValueKind == JsonValueKind.Array)
                foreach (var step in steps.EnumerateArray())
                    if (Text(step, "state") != "pending" && Text(step, "id") is not ("stage" or "runtime")) return true;
        }
        return false;
    }
    /// <summary>
    /// Any state not listed, including "", maps to the unknown-status key.
    /// </summary>
    public static string DiagnosticKey(string state) => state switch
    {
        "healthy" => "installerModuleHealthy",
        "configuration-required" => "installerModuleConfigurationRequired",
        "needs-activation" => "installerHomeNeedsActivation",
        "unavailable" => "installerModuleUnavailable",
        _ => "installerModuleStatusUnknown"
    };
    public static JsonElement Configuration(string advancedJson, IReadOnlyDictionary<string, string> preferences)
    {
        // Input of "null" or an array also throws here, because the cast gives null.
        var root = JsonNode.Parse(advancedJson) as JsonObject ?? throw new JsonException("Configuration must be an object.");
        foreach (var (id, value) in preferences)
        {
            if (value is null) continue;
            // The value is checked before the module id, so an unknown id with a bad value reports
            // the preference error.
            if (value != "true" && value != "false") throw new ArgumentException("Invalid integration preference.");
            var module = Modules.FirstOrDefault(module => module.Id == id) ?? throw new ArgumentException("Unknown module.");
            if (module.IntegrationKeys.Length == 0) continue;
            if (root["server"] is not JsonObject server)
            {
                // A present but null server value also throws, because the indexer returns null
                // while ContainsKey is true.
                if (root.ContainsKey("server")) throw new JsonException("Server configuration must be an object.");
                server = new JsonObject();
                root["server"] = server;
            }
            // Values are written as JSON strings, not booleans. {"speech":"false"} sets
            // server.VOICE_RUNTIME_ENABLED to "false", and literature-parser writes both of its
            // keys.
            foreach (var key in module.IntegrationKeys) server[key] = value;
        }
        return JsonSerializer.SerializeToElement(root);
    }
    public static bool CanRestore(BackupSelection? backup, IEnumerable<string> modules, bool confirmed) =>
        backup is not null && confirmed && modules.Any() && modules.All(id => backup.CoveredModules.Contains(id, StringComparer.Ordinal));
    public static JsonElement ApplyPayload(JsonElement plan, string sourceDirectory, JsonElement secrets, object credentials) =>
        JsonSerializer.SerializeToElement(new { target = plan.GetProperty("target"), plan, sourceDirectory, secrets, credentials });
    public static string DefaultConnectionUrl(string transport, string host, int portOffset = 0) =>
        transport == "wsl" ? "http://localhost:8280" : host.Length > 0 ? new UriBuilder("http", host, 8280 + (portOffset == 10000 ? 10000 : 0)).Uri.GetLeftPart(UriPartial.Authority) : "";
    public static bool ConnectionVerified(JsonElement result, string environmentId, string version) =>
        environmentId.Length > 0 && version.Length > 0 && result.ValueKind == JsonValueKind.Object &&
        result.TryGetProperty("verified", out var verified) && verified.ValueKind == JsonValueKind.True &&
        result.TryGetProperty("managed", out var managed) && managed.ValueKind == JsonValueKind.True &&
        Text(result, "environmentId") == environmentId && Text(result, "version") == version;
    public static bool CanResume(JsonElement record)
    {
        // Resumable only when abandon was not requested and the cancellation is not settled. A
        // pending cancel request still allows resuming only when CancellationRequiresRecovery
        // holds. The state must also be one of the six listed.
        return record.ValueKind == JsonValueKind.Object &&
            !WorkflowOperationPresentation.AbandonRequested(record) &&
            (!record.TryGetProperty("cancellationSettled", out var settled) || settled.ValueKind != JsonValueKind.True) &&
            (!record.TryGetProperty("cancelRequested", out var cancelRequested) || cancelRequested.ValueKind != JsonValueKind.True || WorkflowOperationPresentation.CancellationRequiresRecovery(record)) &&
            Text(record, "state") is "failed" or "needs-recovery" or "needs-activation" or "transfer-paused" or "submission-unknown" or "waiting-for-reconnect";
    }
}
