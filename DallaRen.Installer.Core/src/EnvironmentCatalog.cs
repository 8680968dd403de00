using System.Text.Json;
using System.Text.Json.Nodes;

namespace DallaRen.Installer;

/// <summary>
/// The backend environments this user has deployed, connected or checked, kept in the maintenance
/// index (targets.json) so Home can list them before the coordinator answers. An entry is keyed by
/// its target's identity, so a re-inspected target updates its row instead of adding one.
/// </summary>
public sealed class EnvironmentCatalog
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ICoordinatorClient coordinator;
    private readonly string? path;
    private readonly List<EnvironmentEntry> entries = [];
    /// <summary>
    /// Keys of local runtimes the coordinator last reported absent; only a fresh ownership answer
    /// may say so, which is why this is not persisted.
    /// </summary>
    private readonly HashSet<string> absent = new(StringComparer.Ordinal);
    private string language = "";

    /// <summary>A preview keeps its entries in memory only: it must not touch the machine's index.</summary>
    public EnvironmentCatalog(PreviewCoordinatorClient preview) => coordinator = preview;

    /// <summary>Loads the index at path, or the user's maintenance index when none is given.</summary>
    public EnvironmentCatalog(ICoordinatorClient coordinator, string? path = null)
    {
        this.coordinator = coordinator;
        this.path = path ?? DefaultPath;
        try
        {
            if (File.Exists(this.path))
                entries.AddRange(JsonSerializer.Deserialize<EnvironmentEntry[]>(File.ReadAllBytes(this.path), Json) ?? []);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            LoadErrorCode = "TARGET_INDEX_UNREADABLE";
            JournalFailure("load-index", LoadErrorCode);
        }
    }

    public static string DefaultPath => Path.Combine(DiagnosticRoots.Current.Maintenance, "targets.json");

    /// <summary>A copy, so callers may enumerate while the catalog changes.</summary>
    public IReadOnlyList<EnvironmentEntry> Entries => entries.ToArray();

    /// <summary>Empty unless the index existed but could not be read; Home then says so.</summary>
    public string LoadErrorCode { get; } = "";

    /// <summary>Counts index writes, so an audit can prove that unchanged polls write nothing.</summary>
    public int SaveCount { get; private set; }

    /// <summary>Remembers the language the window displays.</summary>
    public void SetDisplayLanguage(string language) => this.language = language;

    /// <summary>The automatic name of a target: the distribution for a local runtime, the host otherwise.</summary>
    public static string DisplayTarget(JsonElement target) =>
        Text(target, "transport") == "wsl" || Text(target, "host").Length == 0 ? Text(target, "id") : Text(target, "host");

    public static bool SameEntry(JsonElement target, JsonElement other) => Key(target) == Key(other);

    /// <summary>Only a local runtime can be read without credentials the catalog never stores.</summary>
    public static bool RefreshableWithoutCredentials(EnvironmentEntry entry) =>
        Text(entry.Target, "transport") == "wsl";

    /// <summary>A row that only remembers a connection: dropping it loses no environment or task.</summary>
    public static bool ConnectionOnly(EnvironmentEntry entry) =>
        !entry.Managed && OutstandingOperationPresentation.TaskOf(entry) is null;

    public static void JournalFailure(string source, string code) =>
        DiagnosticJournal.Write(new CatalogOwnershipEvent(source, default, default, false, default, code));

    public bool IsUndeployedLocal(EnvironmentEntry entry) =>
        Text(entry.Target, "transport") == "wsl" && absent.Contains(entry.Key);

    public EnvironmentEntry SaveTarget(JsonElement target, string name, string connectionUrl)
    {
        var entry = (Find(target) ?? New(target)) with { Target = target.Clone(), Name = name, ConnectionUrl = connectionUrl };
        Replace(entry);
        return entry;
    }

    /// <summary>
    /// Records an inspection of a target, adding its row when it has none. A null name or address
    /// keeps the stored one. Ownership answers update ownership but say nothing about the connection.
    /// </summary>
    public EnvironmentEntry RememberInspection(JsonElement inspection, string? name, string? connectionUrl)
    {
        // A first install that failed before its target was known is only described by its resource.
        var target = inspection.TryGetProperty("target", out var value) ? value : inspection.GetProperty("resource");
        var old = Find(target);
        var owned = OwnershipPresentation.Read(inspection);
        var environmentId = MaintenancePresentation.CanManageInspection(inspection)
            ? Text(inspection.GetProperty("environment"), "id")
            : owned?.EnvironmentId ?? RuntimeMaintenancePresentation.Read(inspection)?.EnvironmentId ?? "";
        var reading = Markers(inspection) is null;
        var now = DateTimeOffset.UtcNow;
        var entry = (old ?? New(target)) with
        {
            Target = target.Clone(),
            Name = string.IsNullOrWhiteSpace(name) ? old?.Name ?? DisplayTarget(target) : name,
            ConnectionUrl = string.IsNullOrEmpty(connectionUrl) ? old?.ConnectionUrl ?? "" : connectionUrl,
            EnvironmentId = environmentId.Length > 0 ? environmentId : old?.EnvironmentId ?? "",
            Managed = environmentId.Length > 0 || old?.Managed == true,
            LastConfirmedAt = reading ? now : old?.LastConfirmedAt,
            LastAttemptAt = now,
            ConnectionState = RuntimeMaintenancePresentation.IsMaintenanceInspection(inspection) ? "maintenance-active"
                : reading ? "connected" : "not-checked",
            LastErrorCode = "",
            LastInspection = inspection.Clone(),
            RuntimeOwnership = owned is null ? old?.RuntimeOwnership : new(owned.TargetId, owned.EnvironmentId),
            OwnershipCheckedAt = owned?.CheckedAt ?? old?.OwnershipCheckedAt,
            ConnectionCheckedAt = reading ? now : old?.ConnectionCheckedAt,
        };
        Replace(entry);
        Journal("inspection", entry);
        return entry;
    }

    /// <summary>
    /// Keeps an observed operation record in the entry's inspection, where Home finds outstanding
    /// tasks. An unchanged record writes nothing, so polling does not rewrite the index.
    /// </summary>
    public void RememberOperation(JsonElement target, JsonElement record)
    {
        if (Find(target) is not { } entry) return;
        var id = OperationId(record);
        var known = entry.LastInspection is { ValueKind: JsonValueKind.Object } last
            && last.TryGetProperty("operations", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().ToList() : [];
        if (known.Any(operation => JsonElement.DeepEquals(operation, record))) return;
        var inspection = entry.LastInspection is { ValueKind: JsonValueKind.Object } current
            ? JsonNode.Parse(current.GetRawText())!.AsObject()
            : new JsonObject { ["target"] = JsonNode.Parse(entry.Target.GetRawText()) };
        // The newest record of an operation replaces the one before it and comes first.
        inspection["operations"] = new JsonArray([JsonNode.Parse(record.GetRawText()),
            .. known.Where(operation => id.Length == 0 || OperationId(operation) != id)
                .Select(operation => JsonNode.Parse(operation.GetRawText()))]);
        Replace(entry with { LastInspection = JsonSerializer.SerializeToElement(inspection) });
    }

    public void MarkUnreachable(JsonElement target, string code)
    {
        if (Find(target) is not { } entry) return;
        entry = entry with
        {
            ConnectionState = UsabilityPresentation.RuntimeUnavailable(code) ? "runtime-unavailable" : UsabilityPresentation.FailureState(code),
            LastErrorCode = code,
            LastAttemptAt = DateTimeOffset.UtcNow,
            ConnectionCheckedAt = DateTimeOffset.UtcNow,
        };
        Replace(entry);
        Journal("check", entry);
    }

    /// <summary>
    /// Asks the coordinator to diagnose the entry's target and records the answer. A refusal is
    /// recorded on the entry and gives null, as does an entry forgotten while it was read;
    /// cancellation is left to the caller.
    /// </summary>
    public async Task<EnvironmentEntry?> RefreshAsync(EnvironmentEntry entry, object? credentials = null,
        CancellationToken cancellationToken = default)
    {
        JsonElement reading;
        try
        {
            reading = await coordinator.CallAsync("Diagnose",
                new { target = entry.Target, credentials = credentials ?? new { } }, cancellationToken);
        }
        catch (CoordinatorException error)
        {
            MarkUnreachable(entry.Target, error.Code);
            return null;
        }
        return Find(entry.Target) is null ? null : RememberInspection(reading, null, null);
    }

    /// <summary>
    /// Reads the coordinator's ownership evidence for the local runtime: whether it is absent, and
    /// whether this user's entry for it is confirmed as managed.
    /// </summary>
    public async Task ReconcileOwnershipAsync(CancellationToken cancellation = default, bool checkContents = false)
    {
        var answer = await coordinator.CallAsync("InspectOwnership", new { checkContents }, cancellation);
        if (!answer.TryGetProperty("target", out var target)) return;
        if (Markers(answer)?.Contains("runtime-absent") == true) absent.Add(Key(target));
        else absent.Remove(Key(target));
        if (Find(target) is { } entry && OwnershipPresentation.Read(answer) is { } owned
            && (!entry.Managed || entry.EnvironmentId != owned.EnvironmentId))
            Replace(entry with
            {
                Managed = true,
                EnvironmentId = owned.EnvironmentId,
                RuntimeOwnership = new(owned.TargetId, owned.EnvironmentId),
                OwnershipCheckedAt = owned.CheckedAt,
            });
    }

    /// <summary>
    /// Drops local rows whose runtime uninstall the coordinator confirms as completed, since the
    /// window that ran it may have closed before it finished.
    /// </summary>
    public async Task ReconcileCompletedRuntimeUninstallsAsync()
    {
        foreach (var entry in Entries)
        {
            if (entry.LastInspection is not { } inspection
                || RuntimeMaintenancePresentation.Read(inspection) is not { Action: "uninstall" } uninstall) continue;
            // One entry's refusal leaves the others to be reconciled.
            try
            {
                var record = await coordinator.CallAsync("GetRuntimeBackupOperation", new { operationId = uninstall.OperationId });
                // A retried uninstall hands over to its child, trusted only if it names the parent it recovers.
                if (Text(record, "state") == "superseded")
                {
                    var child = Text(record, "supersededBy");
                    record = await coordinator.CallAsync("GetRuntimeBackupOperation", new { operationId = child });
                    if (Text(record, "operationId") != child || Text(record, "recoveryOf") != uninstall.OperationId) continue;
                }
                if (RuntimeUninstallPresentation.ConfirmedRemoval(record, entry.Target, entry.EnvironmentId)) Remove(entry);
            }
            catch (CoordinatorException error) { JournalFailure("reconcile-uninstall", error.Code); }
        }
    }

    /// <summary>Removes a connection-only row; anything else needs its own flow and is refused.</summary>
    public bool ForgetConnection(EnvironmentEntry entry)
    {
        if (Find(entry.Target) is not { } current || !ConnectionOnly(current)) return false;
        Remove(current);
        return true;
    }

    /// <summary>
    /// Removes a local row only on fresh evidence that its runtime is absent (or that it is a mere
    /// connection), and only while canForget still holds once that evidence has arrived.
    /// </summary>
    public async Task<bool> ForgetUndeployedLocalAsync(EnvironmentEntry entry, Func<bool> canForget)
    {
        try { await ReconcileOwnershipAsync(); }
        catch (CoordinatorException error) { throw new OwnershipEvidenceUnavailableException(error.Code, error); }
        if (Find(entry.Target) is not { } current || !(IsUndeployedLocal(current) || ConnectionOnly(current)) || !canForget())
            return false;
        Remove(current);
        return true;
    }

    private static string Text(JsonElement value, string key) => MaintenancePresentation.Text(value, key);

    /// <summary>A local runtime is its distribution; a remote one its address, whoever logs in.</summary>
    private static string Key(JsonElement target) => Text(target, "transport") == "wsl"
        ? "wsl:" + Text(target, "id")
        : Text(target, "transport") + ":" + Text(target, "host") + ":" + (Text(target, "port") is "" or "0" ? "22" : Text(target, "port"));

    private static EnvironmentEntry New(JsonElement target) =>
        new(Key(target), DisplayTarget(target), target.Clone(), "", "", false, null, null, "not-checked", "", null);

    private static string OperationId(JsonElement record) => Text(record, "operationId") is { Length: > 0 } id ? id
        : record.TryGetProperty("plan", out var plan) ? Text(plan, "operationId") : "";

    /// <summary>The markers of an ownership answer; null when the value is no ownership answer.</summary>
    private static string[]? Markers(JsonElement answer)
    {
        string[]? markers = null;
        foreach (var key in new[] { "plannedMarkers", "confirmedMarkers", "claimedMarkers" })
            if (answer.TryGetProperty(key, out var list) && list.ValueKind == JsonValueKind.Array)
                markers = [.. markers ?? [], .. list.EnumerateArray().Select(marker => marker.ToString())];
        return markers;
    }

    private static void Journal(string source, EnvironmentEntry entry) =>
        DiagnosticJournal.Write(new CatalogOwnershipEvent(source, Text(entry.Target, "transport"),
            Text(entry.Target, "id"), entry.Managed, entry.ConnectionState, entry.LastErrorCode));

    private EnvironmentEntry? Find(JsonElement target) => entries.FirstOrDefault(e => e.Key == Key(target));

    private void Replace(EnvironmentEntry entry)
    {
        var index = entries.FindIndex(e => e.Key == entry.Key);
        if (index < 0) entries.Add(entry);
        else entries[index] = entry;
        Save();
    }

    private void Remove(EnvironmentEntry entry)
    {
        entries.RemoveAll(e => e.Key == entry.Key);
        Save();
    }

    /// <summary>
    /// Writes the whole index through a temporary file, so a failed write leaves the previous index
    /// whole. Storage errors reach the caller, which tells the user the index was not written.
    /// </summary>
    private void Save()
    {
        SaveCount++;
        if (path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(entries, Json));
        File.Move(temporary, path, true);
    }
}
