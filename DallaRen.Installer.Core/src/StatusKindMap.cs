/*
 * Assigns a StatusKind to each status token, using seven separate tables, one per display domain:
 * environment, client, native, notice, readback, connection and row. Each public accessor reads
 * its own table and throws KeyNotFoundException naming the domain and key when the token is
 * absent, so an unlisted token fails loudly instead of getting a guessed kind; RowOrPending is the
 * one lenient lookup. All tables compare ordinally, so case matters, and the key properties expose
 * their contents.
 */
namespace DallaRen.Installer;

// English tokens that cannot be localized and are never derived from the language.
// Connection and native tokens are language-neutral; row kinds are the fixed English
// terminal/row DTO notions. Everything else maps .resx keys → StatusKinds.
public static class StatusKindMap
{
    /// <summary>
    /// The same token can carry different kinds per domain: installerHomeRunning is Success here
    /// but Info in the client and native tables, so the accessor chosen decides the result.
    /// Checking, activating and service transition tokens here are all Running.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, StatusKind> environment =
        new Dictionary<string, StatusKind>(StringComparer.Ordinal)
        {
            ["installerHomeRunning"] = StatusKind.Success,
            ["installerHomeConnected"] = StatusKind.Info,
            ["installerHomeOwnershipUnknown"] = StatusKind.Info,
            ["installerHomeNotChecked"] = StatusKind.Pending,
            ["installerHomeAttention"] = StatusKind.Caution,
            ["installerNeedsActivation"] = StatusKind.Caution,
            ["installerHomeNeedsActivation"] = StatusKind.Caution,
            ["installerHomeConfigurationRequired"] = StatusKind.Caution,
            ["installerHomeChecking"] = StatusKind.Running,
            ["installerHomeCheckingRow"] = StatusKind.Running,
            ["installerHomeActivating"] = StatusKind.Running,
            ["installerHomeCheckTimedOut"] = StatusKind.Caution,
            ["installerUxAuthorizationError"] = StatusKind.Caution,
            ["installerRuntimeRemovalPending"] = StatusKind.Caution,
            ["installerRuntimeMaintenancePending"] = StatusKind.Caution,
            ["installerWorkflowTaskExecuting"] = StatusKind.Running,
            ["installerHomeTaskLastRunning"] = StatusKind.Info,
            ["installerHomeTaskUnconfirmed"] = StatusKind.Caution,
            ["installerHomeTransferPaused"] = StatusKind.Caution,
            ["installerTaskWaitingActivation"] = StatusKind.Caution,
            ["installerHomeNotDeployed"] = StatusKind.Info,
            ["installerHomeUnreachable"] = StatusKind.Failure,
            ["installerUxIdentityError"] = StatusKind.Failure,
            ["installerUxInspectionError"] = StatusKind.Failure,
            ["installerServicesIntentionallyStopped"] = StatusKind.Info,
            ["installerRuntimeStartupNotRunning"] = StatusKind.Info,
            ["installerServicesNotReadyTitle"] = StatusKind.Info,
            ["installerHomeServicesPreparing"] = StatusKind.Running,
            ["installerHomeAutostartSaving"] = StatusKind.Running,
            ["installerHomeServicesStarting"] = StatusKind.Running,
            ["installerHomeServicesStopping"] = StatusKind.Running,
            ["installerHomeServicesRestarting"] = StatusKind.Running,
            ["installerHomeRuntimeShutDown"] = StatusKind.Info,
            ["installerHomeRuntimeShuttingDown"] = StatusKind.Running,
            ["installerRuntimeStartupRecovery"] = StatusKind.Caution,
            ["installerRuntimeStartupHostFailed"] = StatusKind.Caution,
        };

    /// <summary>
    /// Only these client tokens are accepted; a token such as installerHomeStopped, which exists in
    /// the native table, throws when passed to Client.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, StatusKind> client =
        new Dictionary<string, StatusKind>(StringComparer.Ordinal)
        {
            ["installerHomeRunning"] = StatusKind.Info,
            ["installerEditorNativeNotRunning"] = StatusKind.Info,
            ["installerEditorNativeUnchecked"] = StatusKind.Pending,
            ["installerHomeInstalled"] = StatusKind.Info,
            ["installerHomeClientFilesMissing"] = StatusKind.Caution,
        };

    /// <summary>
    /// A stopped native component is Caution and an unknown one Pending; installerHomeAttention
    /// maps to Caution, matching the environment table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, StatusKind> native =
        new Dictionary<string, StatusKind>(StringComparer.Ordinal)
        {
            ["installerHomeRunning"] = StatusKind.Info,
            ["installerHomeSessionManaged"] = StatusKind.Info,
            ["installerHomeStopped"] = StatusKind.Caution,
            ["installerHomeAttention"] = StatusKind.Caution,
            ["installerHomeUnknown"] = StatusKind.Pending,
            ["installerHomeStarting"] = StatusKind.Running,
            ["installerHomeStopping"] = StatusKind.Running,
            ["installerHomeServiceUnregistered"] = StatusKind.Caution,
        };

    /// <summary>
    /// Both notice tokens map to Failure; any other notice token throws.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, StatusKind> notice =
        new Dictionary<string, StatusKind>(StringComparer.Ordinal)
        {
            ["installerHomeNativeUnknown"] = StatusKind.Failure,
            ["installerHomeIndexUnavailable"] = StatusKind.Failure,
        };

    /// <summary>
    /// Completed, confirmed and connection-pending outcomes are Success; in-flight work, cancel
    /// requests and poll retries are Running. installerTaskWordUnconfirmed is Pending while
    /// installerTaskCompletionUnconfirmed is Caution, and installerWorkflowTaskExecuting and
    /// installerTaskWaitingActivation map the same as in the environment table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, StatusKind> readback =
        new Dictionary<string, StatusKind>(StringComparer.Ordinal)
        {
            ["installerUxDeploymentComplete"] = StatusKind.Success,
            ["installerWorkflowTaskCompleted"] = StatusKind.Success,
            ["installerEditorReadbackConfirmed"] = StatusKind.Success,
            ["installerUxTaskComplete"] = StatusKind.Success,
            ["installerUxCompletedConnectionPending"] = StatusKind.Success,
            ["installerEditorReadbackPending"] = StatusKind.Running,
            ["installerUxTaskCheckPending"] = StatusKind.Running,
            ["installerWorkflowTaskExecuting"] = StatusKind.Running,
            ["installerWorkflowCancelPending"] = StatusKind.Running,
            ["installerCoordinatorWorking"] = StatusKind.Running,
            ["installerWorkflowPollRetrying"] = StatusKind.Running,
            ["installerBusyReadTask"] = StatusKind.Running,
            ["installerEditorReadbackFailed"] = StatusKind.Caution,
            ["installerTaskAttention"] = StatusKind.Caution,
            ["installerTaskWaitingActivation"] = StatusKind.Caution,
            ["installerWorkflowTaskCancelled"] = StatusKind.Caution,
            ["installerWorkflowTaskUndone"] = StatusKind.Caution,
            ["installerTaskWordPaused"] = StatusKind.Caution,
            ["installerTaskWordUnconfirmed"] = StatusKind.Pending,
            ["installerTaskCompletionUnconfirmed"] = StatusKind.Caution,
            ["installerTaskWordRecovered"] = StatusKind.Info,
            ["installerNeedsActivation"] = StatusKind.Caution,
            ["installerNeedsRecovery"] = StatusKind.Caution,
            ["installerTransferPaused"] = StatusKind.Caution,
            ["installerWorkflowCompletedHint"] = StatusKind.Info,
            ["installerWorkflowConnectClientHint"] = StatusKind.Info,
            ["installerOperationRecovered"] = StatusKind.Info,
            ["installerWorkflowTaskFailed"] = StatusKind.Failure,
            ["installerUxTaskDisconnected"] = StatusKind.Failure,
            ["installerCoordinatorDisconnected"] = StatusKind.Failure,
            ["installerTaskDisconnectedLine"] = StatusKind.Failure,
            ["installerEditorUnreachable"] = StatusKind.Failure,
            ["installerTaskMissing"] = StatusKind.Failure,
        };

    /// <summary>
    /// A connection that responded is Success, one awaiting an address is Caution, unchecked is
    /// Pending and checking is Running.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, StatusKind> connection =
        new Dictionary<string, StatusKind>(StringComparer.Ordinal)
        {
            ["installerConnectionUnchecked"] = StatusKind.Pending,
            ["installerConnectionChecking"] = StatusKind.Running,
            ["installerWorkflowConnectionResponded"] = StatusKind.Success,
            ["installerWorkflowEnterAddress"] = StatusKind.Caution,
        };

    /// <summary>
    /// Row kinds are lowercase hyphenated words matched exactly: Row("failed") gives Failure, while
    /// Row("Failed") throws and RowOrPending("Failed") returns Pending. unknown, pending and
    /// waiting all collapse to Pending, and completed and healthy to Success.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, StatusKind> row =
        new Dictionary<string, StatusKind>(StringComparer.Ordinal)
        {
            ["completed"] = StatusKind.Success,
            ["healthy"] = StatusKind.Success,
            ["running"] = StatusKind.Running,
            ["unavailable"] = StatusKind.Caution,
            ["attention"] = StatusKind.Caution,
            ["configuration-required"] = StatusKind.Caution,
            ["needs-activation"] = StatusKind.Caution,
            ["waiting-activation"] = StatusKind.Caution,
            ["failed"] = StatusKind.Failure,
            ["unknown"] = StatusKind.Pending,
            ["pending"] = StatusKind.Pending,
            ["waiting"] = StatusKind.Pending,
        };

    /// <summary>
    /// Each accessor passes its domain word into Lookup only for the error text; for example
    /// Native("installerHomeInstalled") throws with "Native state 'installerHomeInstalled' has no
    /// status kind", since that token lives only in the client table.
    /// </summary>
    public static StatusKind Environment(string key) => Lookup(environment, key, "Environment");
    public static StatusKind Client(string key) => Lookup(client, key, "Client");
    public static StatusKind Native(string key) => Lookup(native, key, "Native");
    public static StatusKind Notice(string key) => Lookup(notice, key, "Notice");
    public static StatusKind Readback(string key) => Lookup(readback, key, "Readback");
    public static StatusKind Connection(string key) => Lookup(connection, key, "Connection");
    public static StatusKind Row(string kind) => Lookup(row, kind, "Row");

    // Unknown row kinds map to Pending rather than throwing (sharing Row's English vocabulary
    // in one table).
    public static StatusKind RowOrPending(string kind) =>
        row.TryGetValue(kind, out var status) ? status : StatusKind.Pending;

    /// <summary>
    /// Each call copies the table's keys into a new list, so the caller holds a snapshot rather
    /// than a live view of the dictionary.
    /// </summary>
    public static IReadOnlyCollection<string> EnvironmentKeys => environment.Keys.ToList();
    public static IReadOnlyCollection<string> ClientKeys => client.Keys.ToList();
    public static IReadOnlyCollection<string> NativeKeys => native.Keys.ToList();
    public static IReadOnlyCollection<string> NoticeKeys => notice.Keys.ToList();
    public static IReadOnlyCollection<string> ReadbackKeys => readback.Keys.ToList();
    public static IReadOnlyCollection<string> ConnectionKeys => connection.Keys.ToList();
    public static IReadOnlyCollection<string> RowKinds => row.Keys.ToList();

    /// <summary>
    /// A miss never falls back to a default kind; the message names the domain and the key so the
    /// missing entry is easy to place.
    /// </summary>
    private static StatusKind Lookup(
        IReadOnlyDictionary<string, StatusKind> map, string key, string domain) =>
        map.TryGetValue(key, out var status)
            ? status
            : throw new KeyNotFoundException(
                $"{domain} state '{key}' has no status kind; add it to StatusKindMap.");
}
