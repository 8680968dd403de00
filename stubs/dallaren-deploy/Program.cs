// Stand-in for dallaren-deploy.exe, the product's separate deploy tool that drives remote machines and is not
// here. In its `rpc` mode it speaks the coordinator protocol that CoordinatorClient uses: JSON lines over
// stdin/stdout, requests {id, method, params}, answers {id, result} or {id, error{code, message}}, {event} lines,
// and CancelRequest {requestId}. Each request is answered by the project's own PreviewCoordinatorClient for the
// scenario named by DALLAREN_DEPLOY_SCENARIO (default "installed"); DALLAREN_DEPLOY_PREPARATION_DELAY_MS sets its
// preparation delay, and DALLAREN_DEPLOY_OFFICIAL_ENVIRONMENT=1 and DALLAREN_DEPLOY_PRODUCT_VERSIONS=1 turn on its
// OfficialEnvironment and ProductVersionsAvailable switches. Two kinds of request are its own: the native
// servicing of the client (ResolveNativeServicing, PrepareNativeServicing) is answered from the folder named by
// DALLAREN_NATIVE_SOURCE_DIR, which holds one bundle (*.exe) and its native receipt (*.json); and, standing for the
// licence server, every Activate is refused. It drives no machine.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using DallaRen.Installer;

if (args is not ["rpc"])
{
    Console.Error.WriteLine("usage: dallaren-deploy rpc");
    return 2;
}

var coordinator = new PreviewCoordinatorClient(Environment.GetEnvironmentVariable("DALLAREN_DEPLOY_SCENARIO") ?? "installed");
if (int.TryParse(Environment.GetEnvironmentVariable("DALLAREN_DEPLOY_PREPARATION_DELAY_MS"), out var delay))
    coordinator.PreparationDelayMilliseconds = delay;
coordinator.OfficialEnvironment = Environment.GetEnvironmentVariable("DALLAREN_DEPLOY_OFFICIAL_ENVIRONMENT") == "1";
coordinator.ProductVersionsAvailable = Environment.GetEnvironmentVariable("DALLAREN_DEPLOY_PRODUCT_VERSIONS") == "1";
var output = new SemaphoreSlim(1, 1);
var running = new ConcurrentDictionary<string, CancellationTokenSource>();
var stdout = Console.OpenStandardOutput();

async Task Send(object line)
{
    var bytes = JsonSerializer.SerializeToUtf8Bytes(line);
    await output.WaitAsync();
    try
    {
        await stdout.WriteAsync(bytes);
        stdout.WriteByte((byte)'\n');
        await stdout.FlushAsync();
    }
    finally { output.Release(); }
}

coordinator.EventReceived += value => Send(new { @event = value }).GetAwaiter().GetResult();

static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

// The bundle and receipt as they lie in the source folder: the selection is the receipt file's SHA-256, and a
// prepare is refused for any other selection. What the receipt says is left to the program's own checks.
static JsonElement NativeServicing(string method, JsonElement request)
{
    var folder = Environment.GetEnvironmentVariable("DALLAREN_NATIVE_SOURCE_DIR") ?? "";
    if (folder.Length == 0 || !Directory.Exists(folder))
        throw new CoordinatorException("NATIVE_SOURCE_UNAVAILABLE", "DALLAREN_NATIVE_SOURCE_DIR names no folder");
    var bundles = Directory.GetFiles(folder, "*.exe");
    var receipts = Directory.GetFiles(folder, "*.json");
    if (bundles.Length != 1 || receipts.Length != 1)
        throw new CoordinatorException("NATIVE_SOURCE_UNAVAILABLE", "the source folder holds one bundle .exe and one receipt .json");
    var receiptFile = File.ReadAllBytes(receipts[0]);
    var selectionId = Hex(SHA256.HashData(receiptFile));
    using var receipt = ParseReceipt(receiptFile);
    if (method == "ResolveNativeServicing")
        return JsonSerializer.SerializeToElement(new { selectionId, nativeReceipt = receipt.RootElement });
    if (!request.TryGetProperty("selection_id", out var selected) || selected.GetString() != selectionId)
        throw new CoordinatorException("NATIVE_SOURCE_CHANGED", "the source folder no longer holds the selected receipt");
    using var bundle = File.OpenRead(bundles[0]);
    return JsonSerializer.SerializeToElement(new
    {
        selectionId,
        nativeReceipt = receipt.RootElement,
        executable = Path.GetFullPath(bundles[0]),
        sha256 = Hex(SHA256.HashData(bundle))
    });
}

// A receipt that is no JSON is refused as unverified, as the program's readers name a source they cannot trust.
static JsonDocument ParseReceipt(byte[] receiptFile)
{
    try { return JsonDocument.Parse(receiptFile); }
    catch (JsonException) { throw new CoordinatorException("NATIVE_SOURCE_UNVERIFIED", "the receipt is not JSON"); }
}

// The coordinator keeps its resolutions: each ResolveInstallation request is kept under its digest in the
// stand-in's own state file, so a later process (the updated tool resuming a reviewed change) that does not
// know a digest resolves its kept request again, then answers ExplainResolution or a prepare for it.
var resolutions = Path.Combine(Path.GetTempPath(), "dallaren-deploy-resolutions.json");
Dictionary<string, JsonElement> Resolutions() => File.Exists(resolutions)
    ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllBytes(resolutions))! : [];

async Task<JsonElement> Coordinate(string method, JsonElement parameters, CancellationToken cancellation)
{
    try
    {
        var result = await coordinator.CallAsync(method, parameters, cancellation);
        if (method == "ResolveInstallation" && MaintenancePresentation.Text(result, "planDigest") is { Length: > 0 } digest)
        {
            var kept = Resolutions();
            kept[digest] = parameters;
            File.WriteAllText(resolutions, JsonSerializer.Serialize(kept));
        }
        return result;
    }
    catch (CoordinatorException error) when (error.Code == "PLAN_NOT_FOUND" && Resolutions().TryGetValue(
        MaintenancePresentation.Text(parameters, method == "ExplainResolution" ? "reviewedDigest" : "sessionId"), out var request))
    {
        await coordinator.CallAsync("ResolveInstallation", request, cancellation);
        return await coordinator.CallAsync(method, parameters, cancellation);
    }
}

async Task Answer(string id, string method, JsonElement parameters)
{
    using var cancellation = new CancellationTokenSource();
    running[id] = cancellation;
    var watch = System.Diagnostics.Stopwatch.StartNew();
    object? result = null, error = null;
    try
    {
        result = method switch
        {
            "ResolveNativeServicing" or "PrepareNativeServicing" => NativeServicing(method, parameters),
            "Activate" => throw new CoordinatorException("LICENSE_ACTIVATION_FAILED", "the licence server's stand-in refuses every activation"),
            _ => await Coordinate(method, parameters, cancellation.Token)
        };
    }
    catch (OperationCanceledException)
    {
        error = new { code = "CANCELLED", message = "request cancelled" };
    }
    catch (CoordinatorException failure)
    {
        error = new { code = failure.Code, message = failure.SafeMessage ?? failure.Code };
    }
    finally { running.TryRemove(id, out _); }
    var diagnostics = new { elapsedMs = watch.ElapsedMilliseconds };
    await Send(error is null ? new { id, result, diagnostics } : new { id, error, diagnostics });
}

var requests = new List<Task>();
while (Console.ReadLine() is { } line)
{
    using var document = JsonDocument.Parse(line);
    var root = document.RootElement;
    var id = root.GetProperty("id").GetString() ?? "";
    var method = root.GetProperty("method").GetString() ?? "";
    var parameters = root.TryGetProperty("params", out var value) ? value.Clone() : JsonSerializer.SerializeToElement(new { });
    if (method == "CancelRequest")
    {
        if (running.TryGetValue(parameters.GetProperty("requestId").GetString() ?? "", out var target))
            target.Cancel();
        await Send(new { id, result = new { } });
        continue;
    }
    requests.Add(Answer(id, method, parameters));
}
// A closed input ends the session: what still runs is cancelled, as after a CancelRequest.
foreach (var cancellation in running.Values) cancellation.Cancel();
await Task.WhenAll(requests);
return 0;
