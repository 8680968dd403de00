/*
 * Turns runtime maintenance job records from the coordinator into localization keys and display
 * strings, and decides which actions a record allows. The predicates build on one another:
 * Completed and NotStarted make up Settled, Settled gates CanResume, and CanResume gates
 * CanUseRollback. Label and location helpers combine these checks with a caller-supplied text
 * function that resolves keys. RuntimeBackupViewState holds the record for the currently selected
 * operation. It uses a revision counter to reject replies to an earlier selection and a sequence
 * number to reject older snapshots.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DallaRen.Installer;

public static class RuntimeBackupPresentation
{
    /// <summary>
    /// Every stage name here has a mapping in StageKey, though some share one: "created" and
    /// "reviewed" map to the same key, and so do "files" and "uninstall-files".
    /// </summary>
    public static readonly string[] KnownStages =
    [
        "created","reviewed","freezing","stopping","exporting","resuming",
        "remove-runtime","import-runtime","verify-import","recovery-start",
        "confirm-recovery","rollback-prepare","rollback-stop","pausing-host",
        "unregister","files","retry-toolset","uninstall-runtime","uninstall-files","completed"
    ];

    /// <summary>
    /// Both state and stage must be "completed", so a record with state "completed" but another
    /// stage is not settled and still counts as resumable.
    /// </summary>
    public static bool Completed(JsonElement record) =>
        MaintenancePresentation.Text(record, "state") == "completed" &&
        MaintenancePresentation.Text(record, "stage") == "completed";
    public static bool NotStarted(JsonElement record) =>
        MaintenancePresentation.Text(record, "state") == "not-started";
    public static bool Settled(JsonElement record) => Completed(record) || NotStarted(record);
    /// <summary>
    /// A record is resumable only when it has a non-empty operationId and is neither completed nor
    /// not-started. For example, state "needs-recovery" with operationId "op1" gives true.
    /// </summary>
    public static bool CanResume(JsonElement record) =>
        MaintenancePresentation.Text(record, "operationId").Length != 0 && !Settled(record);
    /// <summary>
    /// A record can be discarded only while stopped at the very first stage ("created", not
    /// "reviewed"), and only if it is neither a recovery of another operation nor superseded by
    /// one.
    /// </summary>
    public static bool CanDiscard(JsonElement record) =>
        MaintenancePresentation.Text(record, "operationId").Length != 0 &&
        MaintenancePresentation.Text(record, "state") == "needs-recovery" &&
        MaintenancePresentation.Text(record, "stage") == "created" &&
        MaintenancePresentation.Text(record, "recoveryOf").Length == 0 &&
        MaintenancePresentation.Text(record, "supersededBy").Length == 0;

    /// <summary>
    /// An empty or unlisted stage falls to the unknown key instead of throwing.
    /// </summary>
    public static string StageKey(string stage) => stage switch
    {
        "created" => "installerRuntimeStageCreated",
        "freezing" => "installerRuntimeStageFreezing",
        "stopping" => "installerRuntimeStageStopping",
        "exporting" => "installerRuntimeStageExporting",
        "resuming" => "installerRuntimeStageResuming",
        "remove-runtime" => "installerRuntimeStageReplacing",
        "import-runtime" => "installerRuntimeStageImporting",
        "verify-import" => "installerRuntimeStageRegistering",
        "recovery-start" => "installerRuntimeStageStarting",
        "confirm-recovery" => "installerRuntimeStageVerifying",
        "rollback-prepare" => "installerRuntimeStageRollbackPrepare",
        "rollback-stop" => "installerRuntimeStageRollbackStop",
        "reviewed" => "installerRuntimeStageCreated",
        "pausing-host" => "installerRuntimeStagePausingHost",
        "unregister" => "installerRuntimeStageUnregistering",
        "files" => "installerRuntimeStageRemovingFiles",
        "retry-toolset" => "installerRuntimeStageRetryToolset",
        "uninstall-runtime" => "installerRuntimeStageUninstalling",
        "uninstall-files" => "installerRuntimeStageRemovingFiles",
        "completed" => "installerCompleted",
        _ => "installerRuntimeStageUnknown"
    };
    public static string JobKindKey(string action) => action switch
    {
        "backup" => "installerRuntimeJobBackup",
        "rebuild" => "installerRuntimeJobRebuild",
        "uninstall" => "installerRuntimeJobUninstall",
        _ => "installerRuntimeJobOther"
    };
    /// <summary>
    /// Completed and NotStarted are checked before the raw state. Any other state, including
    /// "queued", "running", or "completed" paired with a non-completed stage, is shown as running.
    /// </summary>
    public static string JobStateKey(JsonElement record)
    {
        if (Completed(record)) return "installerRuntimeStateCompleted";
        if (NotStarted(record)) return "installerRuntimeStateNotStarted";
        return MaintenancePresentation.Text(record, "state") switch
        {
            "needs-recovery" => "installerRuntimeStateStopped",
            "needs-activation" => "installerRuntimeStateWaiting",
            "superseded" => "installerRuntimeStateSuperseded",
            _ => "installerRuntimeStateRunning"
        };
    }
    /// <summary>
    /// The shared coordinator mapping wins whenever it returns a pair. Only when it returns null do
    /// the three local codes apply, and every unmatched code still gets the refused title with the
    /// retry hint.
    /// </summary>
    public static (string TitleKey, string DetailKey) FailureKeys(string code) =>
        CoordinatorFailurePresentation.Keys(code) ?? code switch
        {
        "UNKNOWN_METHOD" => ("installerCoordinatorRefused", "installerUxBackupUnsupported"),
        "DISTRIBUTION_RUNTIME_RECOVERY_UNSUPPORTED" => ("installerCoordinatorRefused", "installerReleaseRuntimeRecoveryUnsupported"),
        "RUNTIME_BACKUP_INSIDE_RUNTIME_DIRECTORY" => ("installerCoordinatorRefused", "installerRuntimeBackupInsideRuntime"),
        _ => ("installerCoordinatorRefused", "installerWorkflowRetryHint")
        };
    /// <summary>
    /// The timestamp is parsed with the invariant culture, shifted to the machine's local zone and
    /// cut to minutes. Input that cannot be parsed, including "", is returned unchanged.
    /// </summary>
    public static string LocalTime(string iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : iso;
    /// <summary>
    /// Joins created time, job kind and job state with middle dots. Kind and state are keys passed
    /// through text, so the caller controls the wording.
    /// </summary>
    public static string JobLabel(JsonElement record, Func<string,string> text) =>
        $"{LocalTime(MaintenancePresentation.Text(record,"createdAt"))} · {text(JobKindKey(MaintenancePresentation.Text(record,"action")))} · {text(JobStateKey(record))}";
    public static string BackupLabel(JsonElement backup)
    {
        // The size suffix is added only when ArchiveBytes yields a positive value. Otherwise the
        // label is just the time.
        var size = ArchiveBytes(backup) is { } bytes ? " · " + ByteSize.Format(bytes) : "";
        return LocalTime(MaintenancePresentation.Text(backup, "createdAt")) + size;
    }
    /// <summary>
    /// Returns null unless backup is an object whose archiveBytes is a JSON number that fits in
    /// Int64 and is above zero. Zero and negative sizes are treated as absent.
    /// </summary>
    public static long? ArchiveBytes(JsonElement backup) =>
        backup.ValueKind == JsonValueKind.Object &&
        backup.TryGetProperty("archiveBytes", out var value) &&
        value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var bytes) && bytes > 0
            ? bytes : null;
    /// <summary>
    /// Only a completed backup or rebuild job with a non-empty backupDirectory has a saved
    /// location. Uninstall jobs and all unfinished jobs give null.
    /// </summary>
    public static string? SavedLocation(JsonElement record) =>
        Completed(record) && MaintenancePresentation.Text(record, "action") is "backup" or "rebuild"
            ? MaintenancePresentation.Text(record, "backupDirectory") is { Length: > 0 } value ? value : null
            : null;
    /// <summary>
    /// Returns null for unfinished jobs. It also returns null for completed backup or rebuild jobs
    /// without a directory, and for any other action, because SavedLocation is null for them.
    /// </summary>
    public static string? CompletedLine(JsonElement record, Func<string,string> text)
    {
        if (!Completed(record))
        {
            return null;
        }
        var action = MaintenancePresentation.Text(record, "action");
        if (action == "uninstall")
        {
            return text("installerPurgeCompleted");
        }
        var location = SavedLocation(record);
        // The resolved text is used as a composite format string with the location as argument
        // {0}.
        return location is null ? null : string.Format(
            CultureInfo.CurrentCulture, text(action == "backup"
            ? "installerRuntimeBackupSaved" : "installerRuntimeRebuiltFrom"), location);
    }
    /// <summary>
    /// Hashes the element's raw JSON text exactly as received, so a change in whitespace or
    /// property order changes the uppercase hex result.
    /// </summary>
    public static string Fingerprint(JsonElement manifest) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(manifest.GetRawText())));

    /// <summary>
    /// Every condition must hold. The source must be a verified object from the same owner and
    /// host, for the given non-empty environment, with a backupId, a parseable createdAt (parsed
    /// with the current culture), a positive archiveBytes and two 64-character hex digests.
    /// </summary>
    public static bool VerifiedSource(JsonElement source, string environmentId) =>
        environmentId.Length != 0 &&
        source.ValueKind == JsonValueKind.Object &&
        source.TryGetProperty("metadataVerified", out var verified) &&
        verified.ValueKind == JsonValueKind.True &&
        source.TryGetProperty("sameOwnerAndHost", out var host) &&
        host.ValueKind == JsonValueKind.True &&
        MaintenancePresentation.Text(source, "environmentId") == environmentId &&
        MaintenancePresentation.Text(source, "backupId").Length != 0 &&
        DateTimeOffset.TryParse(MaintenancePresentation.Text(source, "createdAt"), out _) &&
        source.TryGetProperty("archiveBytes", out var bytes) &&
        bytes.ValueKind == JsonValueKind.Number && bytes.TryGetUInt64(out var size) && size > 0 &&
        Digest(MaintenancePresentation.Text(source, "archiveSha256")) &&
        Digest(MaintenancePresentation.Text(source, "receiptSha256"));
    /// <summary>
    /// Uri.IsHexDigit accepts both upper- and lower-case letters.
    /// </summary>
    static bool Digest(string value) => value.Length == 64 &&
        value.All(Uri.IsHexDigit);
    /// <summary>
    /// Rollback is offered only for a resumable rebuild whose rollbackAvailable is the JSON literal
    /// true.
    /// </summary>
    public static bool CanUseRollback(JsonElement record) =>
        CanResume(record) && MaintenancePresentation.Text(record, "action") == "rebuild" &&
        record.TryGetProperty("rollbackAvailable", out var value) &&
        value.ValueKind == JsonValueKind.True;
}

/// <summary>
/// Holds the selected operation and its newest accepted record. A caller captures Revision when it
/// sends a request and passes it back to Accept with the reply.
/// </summary>
public sealed class RuntimeBackupViewState
{
    public string OperationId { get; private set; } = "";
    public int Revision { get; private set; }
    public ulong Sequence { get; private set; }
    public JsonElement? Record { get; private set; }
    /// <summary>
    /// Raising Revision makes replies to requests made under the previous selection fail Accept.
    /// Resetting Sequence to 0 lets the first record of the new operation through.
    /// </summary>
    public void Select(string id)
    {
        OperationId = id;
        Revision++;
        Sequence = 0;
        Record = null;
    }
    /// <summary>
    /// Rejects a stale revision, a non-object, a different operationId, or a missing or non-UInt64
    /// sequence. An equal sequence is accepted: with Sequence 5, a record at 5 replaces the current
    /// one and a record at 4 is dropped.
    /// </summary>
    public bool Accept(JsonElement record, int expectedRevision)
    {
        if (Revision != expectedRevision ||
            record.ValueKind != JsonValueKind.Object ||
            MaintenancePresentation.Text(record,"operationId") != OperationId ||
            !record.TryGetProperty("sequence", out var sequenceValue) ||
            !sequenceValue.TryGetUInt64(out var sequence) ||
            sequence < Sequence)
        {
            return false;
        }
        // Clone gives the stored element its own backing data, so it stays valid after the
        // caller's JsonDocument is disposed.
        Record = record.Clone();
        Sequence = sequence;
        return true;
    }
}
