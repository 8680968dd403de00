/*
 * Filters incoming coordinator diagnostic JSON down to allowlisted method names, counters and
 * stage keys, then appends each result as one JSON line to a file. Appending goes through a
 * bounded in-memory queue that a single background task drains in order. FlushAsync queues a
 * barrier entry, which lets callers wait, with a timeout, until earlier entries have been handled.
 * I/O, access and security errors during writing are swallowed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace DallaRen.Installer;

public static class CoordinatorDiagnostics
{
    /// <summary>
    /// Only these counter keys are copied from the input; any other key is dropped.
    /// </summary>
    private static readonly string[] counters =
    [
        "metadataRequests", "metadataCacheHits", "closureChecks", "closureReuses", "verifiedObjectReuses", "bytesRead", "bytesDecoded",
        "bytesDownloaded", "bytesCopied", "verificationWorkers", "metadataDocumentReads", "metadataBytesRead", "signatureVerifications",
        "snapshotLoads", "bytesReverified", "bytesExtracted", "bytesPrevalidated", "bytesAuthenticated", "hashPasses", "metadataMemoHits"
    ];
    /// <summary>
    /// Stage prefixes that are accepted when followed by ".item" or ".phase".
    /// </summary>
    private static readonly HashSet<string> stages = new(["metadata", "verify", "copy", "download", "reconstruct", "extract", "upload", "export", "prepare-tool"], StringComparer.Ordinal);
    /// <summary>
    /// Ordinal and case-sensitive, so "plan" is not a match for "Plan" and becomes "other".
    /// </summary>
    private static readonly HashSet<string> methods = new(StringComparer.Ordinal)
    {
        "ReadProgress", "CancelRequest", "PreviewResourcePackage", "DownloadResourcePackage", "ExportResourcePackage", "InspectResourcePackage", "ImportResourcePackage", "GetReleaseCapabilities", "FetchChannel", "ListProductReleases", "ResolveInstallation", "ExplainResolution", "PrepareResolvedResources", "PrepareComposite", "InspectInstallSession",
        "ResolveNativeServicing", "PrepareNativeServicing", "PreflightApply", "PrepareMaintenanceUpdate", "PlanPreparedRuntimeRemoval", "RemovePreparedRuntime", "InspectOwnership", "PlanRuntimeUninstallRetry", "PrepareRuntimeUninstallTools", "PlanRuntimeUninstall", "StartRuntimeUninstall", "DiscoverRuntimeBackups", "ListRuntimeBackupOperations", "InspectRuntimeBackup", "StartRuntimeBackup", "StartRuntimeRecovery", "GetRuntimeBackupOperation", "ResumeRuntimeBackup", "DiscardRuntimeOperation", "VerifyConnection", "PlanClaim", "ApplyClaim",
        "InspectAuthorization", "AuthorizeMaintenance", "InspectFirstAdministrator", "CreateFirstAdministrator", "AuthorizeAIBinding", "InspectAIBinding", "StartAIBinding", "PollAIBinding", "CancelAIBinding", "InspectConnection", "InspectRelease", "DescribePlan", "Plan", "Apply", "Inspect", "Diagnose", "PrepareTools", "InspectDistributionCache", "PurgeDistributionCache", "Cancel", "CancelPreparation", "AbandonUpgrade", "Resume", "GetOperation", "ReadEvents", "Activate", "StartInstalledServices", "ObserveServices", "PlanServiceLifecycle", "ApplyServiceLifecycle", "InspectServiceLifecycle", "DiagnoseInstalledNetwork"
    };
    /// <summary>
    /// Properties whose value is null are left out of each written line.
    /// </summary>
    private static readonly JsonSerializerOptions lines = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// TryWrite on a full bounded channel in Wait mode returns false instead of blocking, so once
    /// 256 entries are pending, new ones are dropped.
    /// </summary>
    private static readonly Channel<Entry> queue = Channel.CreateBounded<Entry>(new BoundedChannelOptions(256)
    {
        SingleReader = true, FullMode = BoundedChannelFullMode.Wait
    });
    /// <summary>
    /// Starts when the class is first used and runs for the process lifetime, because the channel
    /// is never completed.
    /// </summary>
    private static readonly Task writer = Task.Run(WriteLoop);

    public static string SafeMethod(string method) => methods.Contains(method) ? method : "other";

    public static CoordinatorDiagnostic? Parse(string requestId, string method, string outcome, JsonElement value)
    {
        // Requires an object with a non-negative integer elapsedMs, otherwise no diagnostic is
        // produced.
        if (value.ValueKind != JsonValueKind.Object || !Number(value, "elapsedMs", out var elapsed)) return null;
        var safeCounters = new Dictionary<string, long>(StringComparer.Ordinal);
        if (value.TryGetProperty("counters", out var rawCounters) && rawCounters.ValueKind == JsonValueKind.Object)
            foreach (var name in counters) if (Number(rawCounters, name, out var item)) safeCounters[name] = item;
        var safeStages = new Dictionary<string, CoordinatorStageDiagnostic>(StringComparer.Ordinal);
        if (value.TryGetProperty("stages", out var rawStages) && rawStages.ValueKind == JsonValueKind.Object)
            foreach (var item in rawStages.EnumerateObject())
            {
                // For example, "verify.phase" and "lock.wait" are kept, while "verify.item.x"
                // splits into three parts and is rejected, as is "upload.step".
                var identity = item.Name.Split('.');
                if (identity.Length == 2 &&
                    ((stages.Contains(identity[0]) && identity[1] is "item" or "phase") ||
                     identity[0] == "lock" && identity[1] == "wait" || identity[0] == "platform" && identity[1] == "satisfied") &&
                    item.Value.ValueKind == JsonValueKind.Object &&
                    Number(item.Value, "attempts", out var attempts) && Number(item.Value, "elapsedMs", out var stageElapsed))
                    safeStages[item.Name] = new CoordinatorStageDiagnostic(attempts, stageElapsed);
            }
        // requestId and outcome pass through unchanged, and only the method name is mapped.
        return new CoordinatorDiagnostic(requestId, SafeMethod(method), outcome, elapsed, safeCounters, safeStages);
    }

    /// <summary>
    /// The leading assignment sets the out value and is always true. The check rejects non-numbers,
    /// fractions, values outside the long range and negatives.
    /// </summary>
    private static bool Number(JsonElement value, string key, out long number) =>
        (number = 0) == 0 && value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out number) && number >= 0;

    /// <summary>
    /// Returns without waiting, and the result of the enqueue is ignored.
    /// </summary>
    public static void Append(string path, CoordinatorDiagnostic diagnostic) => queue.Writer.TryWrite(new(path, diagnostic));
    public static async Task<bool> FlushAsync(TimeSpan timeout)
    {
        // Asynchronous continuations keep the flushing caller's code off the writer loop.
        var barrier = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The barrier's null path and diagnostic are never read, because the loop checks Barrier
        // first. The method returns false if the queue is full.
        if (!queue.Writer.TryWrite(new(null!, null!, barrier))) return false;
        // With one in-order reader, completion means every earlier entry has been attempted. On
        // timeout the barrier still completes later.
        try { return await barrier.Task.WaitAsync(timeout); } catch (TimeoutException) { return false; }
    }

    private sealed record Entry(string Path, CoordinatorDiagnostic Diagnostic, TaskCompletionSource<bool>? Barrier = null);
    private static async Task WriteLoop()
    {
        await foreach (var entry in queue.Reader.ReadAllAsync())
            if (entry.Barrier is not null) entry.Barrier.TrySetResult(true);
            else try
            {
                // Recreating an existing directory does nothing, so calling this for every entry
                // is harmless.
                Directory.CreateDirectory(Path.GetDirectoryName(entry.Path)!);
                await File.AppendAllTextAsync(entry.Path, JsonSerializer.Serialize(entry.Diagnostic, lines) + Environment.NewLine);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
    }
}
