using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace DallaRen.Installer.Tests;

/// <summary>CoordinatorClient against the deploy tool's stand-in (stubs/dallaren-deploy), over real pipes.</summary>
public class CoordinatorClientTests
{
    internal static readonly string Deploy = Path.Combine(AppContext.BaseDirectory,
        OperatingSystem.IsWindows() ? "dallaren-deploy.exe" : "dallaren-deploy");

    /// <summary>
    /// The environment is process-wide, so it is set before the client starts its child. xUnit runs
    /// the tests of one class one at a time, so these values never change under a running test.
    /// </summary>
    static CoordinatorClient Client(string diagnostics, int preparationDelay = 0, string scenario = "installed")
    {
        Environment.SetEnvironmentVariable("DALLAREN_DEPLOY_SCENARIO", scenario);
        Environment.SetEnvironmentVariable("DALLAREN_DEPLOY_PREPARATION_DELAY_MS", preparationDelay.ToString());
        return new CoordinatorClient(Deploy, diagnostics);
    }

    [Fact]
    public async Task RequestsGetAnswersErrorsAndEventsAndAreLogged()
    {
        var diagnostics = Directory.CreateTempSubdirectory("coordinator").FullName;
        await using var client = Client(diagnostics);
        var events = new List<JsonElement>();
        client.EventReceived += events.Add;

        var answer = await client.CallAsync("Diagnose", new { });
        Assert.True(answer.GetProperty("initialized").GetBoolean());

        var error = await Assert.ThrowsAsync<CoordinatorException>(() => client.CallAsync("NoSuchMethod", new { }));
        Assert.Equal("PREVIEW_METHOD_NOT_SUPPORTED", error.Code);
        // Remote marks an error the child returned, as opposed to one raised on this side.
        Assert.True(error.Remote);

        await client.CallAsync("Resume", new { operationId = "preview-operation-001" });
        Assert.Contains(events, value => value.GetProperty("operationId").GetString() == "preview-operation-001");

        // The log is written in the background; without the flush, the file could lack the last
        // lines.
        Assert.True(await CoordinatorDiagnostics.FlushAsync(TimeSpan.FromSeconds(10)));
        var log = File.ReadAllLines(client.DiagnosticsPath);
        // The log file sits directly in the given directory.
        Assert.Equal(Path.GetDirectoryName(client.DiagnosticsPath), diagnostics);
        Assert.Contains(log, line => line.Contains("\"Diagnose\"") && line.Contains("completed"));
        Assert.Contains(log, line => line.Contains("PREVIEW_METHOD_NOT_SUPPORTED"));
    }

    [Fact]
    public async Task AResumedToolUpdateFindsItsReviewedResolutionInANewDeployProcess()
    {
        var diagnostics = Directory.CreateTempSubdirectory("coordinator").FullName;
        var input = new { mode = "", channel = "beta", hostProfile = "windows-wsl2", action = "upgrade", features = new[] { "server" }, productVersion = "" };
        JsonElement resolved;
        // The review's deploy process resolves the change; the tool update's hand-off ends it.
        await using (var reviewing = Client(diagnostics, scenario: "tool-update-offer"))
            resolved = await reviewing.CallAsync("ResolveInstallation", new { channel = "beta", offlineSource = "", input });
        // The digest is all that crosses from the first deploy process to the second.
        var digest = resolved.GetProperty("planDigest").GetString();

        // The updated tool starts its own deploy process, which explains and prepares the reviewed digest.
        await using var resumed = Client(diagnostics, scenario: "tool-update-offer");
        var explained = await resumed.CallAsync("ExplainResolution", new { reviewedDigest = digest, offlineSource = "" });
        Assert.Equal(digest, explained.GetProperty("id").GetString());
        // The second process must rebuild the same plan from the digest, not just echo its id.
        Assert.True(JsonElement.DeepEquals(resolved.GetProperty("plan"), explained.GetProperty("plan")));
        var prepared = await resumed.CallAsync("PrepareResolvedResources", new { sessionId = digest, offlineSource = "" });
        Assert.Equal(digest, prepared.GetProperty("planDigest").GetString());
    }

    [Fact]
    public async Task CancellingEndsTheCallAndTheChildSettles()
    {
        await using var client = Client(Directory.CreateTempSubdirectory("coordinator").FullName, preparationDelay: 30_000);
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        var watch = Stopwatch.StartNew();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => client.CallAsync("PrepareComposite", new { }, cancellation.Token));
        // 10 s is well under the 30 s delay, so only the cancellation can have ended the call this
        // soon.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        // The cancelled child stops at once, so the preparation barrier clears and a new child answers.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!CoordinatorClient.IsPreparationSettled(Deploy) && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.True(CoordinatorClient.IsPreparationSettled(Deploy));
        Assert.True((await client.CallAsync("Diagnose", new { })).GetProperty("initialized").GetBoolean());
    }

    [Fact]
    public async Task AChildExitingMidRequestFailsTheCallAsDisconnected()
    {
        await using var client = Client(Directory.CreateTempSubdirectory("coordinator").FullName, preparationDelay: 30_000);
        await client.CallAsync("Diagnose", new { });
        var call = client.CallAsync("PrepareComposite", new { });
        // The 300 ms delay lets the request reach the child before it is killed.
        await Task.Delay(300);
        // Every process of that name is killed, not just this client's child.
        foreach (var child in Process.GetProcessesByName("dallaren-deploy")) child.Kill();
        // Which of the two forms arrives depends on whether the exit is observed before the pipe closes.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => call);
        Assert.True(error is CoordinatorException { Code: "COORDINATOR_DISCONNECTED" } or IOException { Message: "installerCoordinatorDisconnected" },
            error.ToString());
    }
}
