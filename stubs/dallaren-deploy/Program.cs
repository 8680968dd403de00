// Stand-in for dallaren-deploy.exe, the product's separate deploy tool that drives remote machines and is not
// here. In its `rpc` mode it speaks the coordinator protocol that CoordinatorClient uses: JSON lines over
// stdin/stdout, requests {id, method, params}, answers {id, result} or {id, error{code, message}}, {event} lines,
// and CancelRequest {requestId}. Each request is answered by the project's own PreviewCoordinatorClient for the
// scenario named by DALLAREN_DEPLOY_SCENARIO (default "installed"); DALLAREN_DEPLOY_PREPARATION_DELAY_MS sets its
// preparation delay. It drives no machine.
using System.Collections.Concurrent;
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

async Task Answer(string id, string method, JsonElement parameters)
{
    using var cancellation = new CancellationTokenSource();
    running[id] = cancellation;
    var watch = System.Diagnostics.Stopwatch.StartNew();
    object? result = null, error = null;
    try
    {
        result = await coordinator.CallAsync(method, parameters, cancellation.Token);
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
