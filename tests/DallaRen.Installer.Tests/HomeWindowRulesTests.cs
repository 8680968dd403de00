using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace DallaRen.Installer.Tests;

/// <summary>The rules the maintenance home window's jobs rest on, through the policies and presentations it calls.</summary>
public class HomeWindowRulesTests
{
    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    static EnvironmentEntry Entry(string transport, string inspection, string environmentId = "env-1") => new(
        "k", "n", Json($$"""{"transport":"{{transport}}","id":"t1"}"""), environmentId, "", true,
        null, null, "connected", "", Json(inspection));

    static NativeInstallationSnapshot Native(bool client, bool maintenance, string error = "") => new(
        DateTimeOffset.UtcNow, new NativeComponent("client", client, "1.0.0"),
        new NativeComponent("device-service", false), new NativeComponent("maintenance", maintenance), error);

    [Fact]
    public void CloseAsksOnlyWhenSomethingWouldNotice()
    {
        Assert.Null(InstallerClosePolicy.Decide(false, false, false, false, null, false));

        var native = InstallerClosePolicy.Decide(true, true, false, false, "installerWorkspaceNotice", false)!;
        Assert.Equal(new CloseDecision("installerHomeCloseNative", true, true, false), native);
        // A change that failed midway still outranks the workspace notice, but may be quit.
        Assert.Equal(new CloseDecision("installerHomeCloseNative", false, false, false),
            InstallerClosePolicy.Decide(false, false, true, false, "installerWorkspaceNotice", false));

        var composite = InstallerClosePolicy.Decide(false, false, false, true, "installerWorkspaceNotice", false)!;
        Assert.Equal(("installerWorkspaceNotice", false, true), (composite.NoticeKey, composite.OfferCancel, composite.MinimizeOnly));

        var export = InstallerClosePolicy.Decide(false, false, false, false, null, true)!;
        Assert.Equal(new CloseDecision("installerDiagnosticsCloseExporting", false, false, true), export);
    }

    static JsonElement Answer(Action<JsonObject>? edit = null)
    {
        var answer = JsonNode.Parse("""
            {"maintenanceTool":{"channel":"stable","installedRevision":"0.1.1","offeredRevision":"0.1.1"},
             "installer":{"version":"1.0.0"},
             "channel":{"recommended":{"dallaren":["s1"]}},
             "stacks":[{"id":"s1","productVersion":"2.0.0","components":{"c-a":{"version":"1.2.0"}},
                        "profile":{"target":"linux/amd64","hostProfile":"linux","selectedFeatures":[]}}],
             "components":[{"componentId":"c-a","version":"1.2.0","execution":{"moduleId":"mod-a"},
                            "requirements":{"components":[]}}]}
            """)!.AsObject();
        edit?.Invoke(answer);
        return JsonSerializer.SerializeToElement(answer);
    }

    static UpdateCheckResult Check(JsonElement? answer, NativeInstallationSnapshot? native = null,
        string moduleVersion = "1.2.0", ReleaseTier tier = ReleaseTier.Official, SetupLaunchOptions? source = null) =>
        UpdateCheckPolicy.Decide(tier, source ?? new SetupLaunchOptions(), answer, "", native ?? Native(false, true),
            [Entry("ssh", """{"environment":{"modules":{"mod-a":{"version":"X"}}}}""".Replace("X", moduleVersion))],
            "1.9.0", "1.0.0", DateTimeOffset.UtcNow);

    [Fact]
    public void UpdateCheckReportsOneOutcomeInPriorityOrder()
    {
        Assert.Equal(UpdateCheckPolicy.DevelopmentCode, Check(Answer(), tier: ReleaseTier.Development).Code);
        Assert.Equal(UpdateCheckOutcome.NoChannel,
            Check(Answer(), source: new SetupLaunchOptions(OfflineDirectory: "/offline")).Outcome);
        var unread = Check(null);
        Assert.Equal((UpdateCheckOutcome.Unreadable, UpdateCheckPolicy.ReadFailedCode), (unread.Outcome, unread.Code));

        var update = """{"channel":"stable","installedRevision":"0.1.1","requiredRevision":"0.1.2","offeredRevision":"0.1.2","installer":{"version":"1.1.0"}}""";
        var tool = Check(Answer(a => { a["maintenanceTool"]!["update"] = JsonNode.Parse(update); a["updateRequired"] = true; }));
        Assert.Equal((UpdateCheckOutcome.ToolUpdate, "2.0.0", "0.1.2"), (tool.Outcome, tool.Version, tool.Offer!.OfferedRevision));
        // An offer naming another channel spoils the whole answer rather than being taken.
        Assert.Equal(UpdateCheckPolicy.InvalidAnswerCode,
            Check(Answer(a => a["maintenanceTool"]!["update"] = JsonNode.Parse(update.Replace("\"stable\"", "\"beta\"")))).Code);

        Assert.Equal(UpdateCheckOutcome.ToolUpdateRequired, Check(Answer(a => a["updateRequired"] = true)).Outcome);

        var packages = Answer(a => a["windowsPackages"] = JsonNode.Parse("""{"dallaren-client":"1.1.0"}"""));
        Assert.Equal(UpdateCheckOutcome.ClientUpdate, Check(packages, Native(true, true)).Outcome);
        // Failed detection is never compared, so it falls through to the servers.
        var servers = Check(packages, Native(true, true, "NATIVE_DETECTION_FAILED"), moduleVersion: "1.1.0");
        Assert.Equal(UpdateCheckOutcome.ServerUpdate, servers.Outcome);
        Assert.Single(servers.Servers!);

        var current = Check(Answer());
        Assert.Equal((UpdateCheckOutcome.Current, "1.9.0"), (current.Outcome, current.Version));
        Assert.Equal("1.0.0", current.Facts!.Installer);
    }

    [Fact]
    public async Task ADevelopmentBuildAsTheCoordinatorReportsItHasNoUpdateChannel()
    {
        // The window publishes the tier from the capabilities; the update check then reads it.
        await using var coordinator = new PreviewCoordinatorClient("development");
        var tier = ReleaseTierPolicy.FromCapabilities(await coordinator.CallAsync("GetReleaseCapabilities", new { }));
        var check = Check(Answer(), tier: tier);
        Assert.Equal((UpdateCheckOutcome.NoChannel, UpdateCheckPolicy.DevelopmentCode), (check.Outcome, check.Code));
    }

    [Fact]
    public void ToolUpdateSamplesCountOnlyForTheRunTheyAreBoundTo()
    {
        // The tool update reports each coordinator sample bound to its own run
        // (ProgressDisplay.Report(operation, sample)); the display's estimator then shows run-2.
        var estimator = new ProgressEstimator(() => 0);
        estimator.Reset("run-2");
        var sample = new ProgressSample("coordinator-op", "prepare-tool", "a1", 1, 0, 64, 128, Scope: "phase");
        Assert.False(estimator.Accept(Bound(sample, "run-1")));
        Assert.Null(estimator.Read().Sample);
        Assert.True(estimator.Accept(Bound(sample, "run-2")));
        Assert.Equal(("coordinator-op", 64L), (estimator.Read().Sample!.Producer, estimator.Read().Sample!.Completed));

        static ProgressSample Bound(ProgressSample sample, string run) => sample with { OperationId = run, Source = sample.Producer };
    }

    [Fact]
    public void LaunchUpdateHintWaitsADayAndSurvivesBadFiles()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("hint").FullName, "update-check.json");
        Assert.Null(UpdateHintStore.Read(path));
        var now = new DateTimeOffset(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);
        var facts = UpdateHintPolicy.FromCatalog(Answer(), "stable", now);
        UpdateHintStore.Write(facts, path);

        var read = UpdateHintStore.Read(path)!;
        Assert.Equal((now, "stable", UpdateFacts.Read, "1.0.0"), (read.CheckedAt, read.Channel, read.Outcome, read.Installer));
        Assert.Equal("1.2.0", read.Modules["linux"]["mod-a"]);
        Assert.Equal("2.0.0", read.Products["linux"]);

        Assert.False(UpdateHintPolicy.Due(read, "stable", now.AddHours(23)));
        Assert.True(UpdateHintPolicy.Due(read, "stable", now.AddHours(24)));
        Assert.True(UpdateHintPolicy.Due(read, "beta", now.AddMinutes(1)));
        Assert.True(UpdateHintPolicy.Due(read, "stable", now.AddMinutes(-1)));

        // A failed retry keeps the read facts and waits another day from the attempt.
        UpdateHintStore.Write(UpdateHintPolicy.AfterFailure(read, "stable", now.AddHours(24)), path);
        var retried = UpdateHintStore.Read(path)!;
        Assert.Equal(("2.0.0", now.AddHours(24)), (retried.Products["linux"], retried.LastAsked));
        Assert.False(UpdateHintPolicy.Due(retried, "stable", now.AddHours(47)));

        File.WriteAllText(path, """{"schema":1,"checkedAt":"yesterday""");
        Assert.Null(UpdateHintStore.Read(path));
    }

    [Fact]
    public void HomeStatusPrefersTheRuntimesOwnWords()
    {
        string? Status(string runtime) => HomeStatusPresentation.LocalRuntimeStatus(Json(runtime));
        Assert.Null(Status("""{"runtimeRunning":false}"""));
        Assert.Equal("installerRuntimeStartupHostFailed", Status("""{"registered":true,"hostFailureCode":"X","operationState":"failed"}"""));
        Assert.Equal("installerRuntimeStartupRecovery", Status("""{"registered":true,"operationState":"failed"}"""));
        Assert.Equal("installerHomeRuntimeShutDown", Status("""{"registered":true,"intentionalStop":true}"""));
        Assert.Equal("installerServicesIntentionallyStopped", Status("""{"registered":true,"intentionalStop":true,"runtimeRunning":true}"""));
        Assert.Null(Status("""{"registered":true,"runtimeRunning":true}"""));
        Assert.Equal("installerRuntimeStartupNotRunning", Status("""{"registered":true}"""));

        // A sweep ends on its rows, never on the clock, and a failed read never becomes the status.
        string Text(string key) => key;
        Assert.Equal("installerHomeNothingToCheck", HomeStatusPresentation.SweepEnded(Text, DateTimeOffset.Now, 0, 0));
        Assert.Null(HomeStatusPresentation.SweepEnded(Text, DateTimeOffset.Now, 2, 0));
        Assert.Null(HomeStatusPresentation.Failed("ENVIRONMENT_READ_FAILED").StatusKey);
    }

    [Fact]
    public void HomeActivationIsOfferedOnlyWhereNeededAndSendsTheCodeAsTyped()
    {
        const string needs = """{"moduleStatus":[{"state":"needs-activation"},{"state":"healthy"}]}""";
        Assert.True(HomeActivation.Offered(Entry("wsl", needs)));
        Assert.True(HomeActivation.IsOnlyFix(Entry("wsl", needs)));
        Assert.False(HomeActivation.Offered(Entry("wsl", needs, environmentId: "")));
        Assert.False(HomeActivation.Offered(Entry("ssh", needs)));
        Assert.False(HomeActivation.Offered(Entry("wsl", """{"moduleStatus":[{"state":"healthy"}]}""")));
        Assert.False(HomeActivation.IsOnlyFix(Entry("wsl", """{"moduleStatus":[{"state":"needs-activation"},{"state":"unavailable"}]}""")));

        Assert.False(HomeActivation.CanSubmit(""));
        Assert.False(HomeActivation.CanSubmit(" \t"));
        var request = JsonSerializer.SerializeToElement(HomeActivation.Request(Entry("wsl", needs), " AB-12 "));
        Assert.Equal((" AB-12 ", "env-1"), (request.GetProperty("code").GetString(), request.GetProperty("environmentId").GetString()));
        Assert.Equal("", request.GetProperty("credentials").GetProperty("password").GetString());
    }

    [Fact]
    public void NativeRemovalIsCompletedOnlyWhenObserved()
    {
        var removed = new InstallSnapshot(InstallPhase.Completed, "installerNativePhaseCompleted", Operation: InstallOperation.Uninstall);
        Assert.Equal("installerNativeRemovalCompleted",
            NativeCompletionPresentation.StatusKey(removed, "maintenance-only", Native(false, false)));
        Assert.Equal(StatusKind.Success, NativeCompletionPresentation.StateKind(removed, "maintenance-only", Native(false, false)));
        Assert.Equal("installerNativeRemovalUnconfirmed",
            NativeCompletionPresentation.StatusKey(removed, "maintenance-only", Native(false, true)));
        // Detection that failed cannot confirm a removal.
        Assert.Equal(StatusKind.Unconfirmed,
            NativeCompletionPresentation.StateKind(removed, "maintenance-only", Native(false, false, "NATIVE_DETECTION_FAILED")));

        var failed = new InstallSnapshot(InstallPhase.Failed, "installerNativePhaseFailed", Operation: InstallOperation.Uninstall);
        Assert.Equal("installerNativePhaseFailed", NativeCompletionPresentation.StatusKey(failed, "maintenance-only", Native(false, false)));
        Assert.Equal(StatusKind.Failure, NativeCompletionPresentation.StateKind(failed, "maintenance-only", Native(false, false)));
    }

    [Fact]
    public void ClientLaunchStartsOnlyWhenNoneRunsHereAndSettles()
    {
        var here = ClientLaunchPresentation.Observe(new ProcessSighting(1, 42, 5), 5);
        Assert.False(ClientLaunchPresentation.ShouldStart(here));
        Assert.Equal(ClientLaunchStep.AlreadyRunning, ClientLaunchPresentation.NotStartedStep(here));
        var busy = ClientLaunchPresentation.Observe(new ProcessSighting(3, 0, 0), 5);
        Assert.Equal(ClientLaunchStep.Undetermined, ClientLaunchPresentation.NotStartedStep(busy));
        // Another session's client neither blocks the start nor settles the wait.
        var elsewhere = ClientLaunchPresentation.Observe(new ProcessSighting(1, 42, 7), 5);
        Assert.True(ClientLaunchPresentation.ShouldStart(elsewhere));
        Assert.Null(ClientLaunchPresentation.Seen(elsewhere));

        Assert.Equal(ClientLaunchStep.Opened, ClientLaunchPresentation.Settle(ClientProcess.Running, 1, true));
        Assert.Equal(ClientLaunchStep.ExitedEarly, ClientLaunchPresentation.Settle(ClientProcess.None, 1, false));
        Assert.Equal(ClientLaunchStep.Opening, ClientLaunchPresentation.Settle(ClientProcess.None, 0, false));
        Assert.Equal(ClientLaunchStep.NotDetected, ClientLaunchPresentation.Settle(ClientProcess.Unknown, null, true));

        var blocked = ClientLaunchPresentation.Line(ClientLaunchPresentation.ForStartError("CLIENT_BLOCKED_BY_APP_CONTROL"));
        Assert.Equal("appControlHelp", blocked.Format(key => key, DateTimeOffset.Now, blockedKey: "appControlHelp"));
        Assert.Equal(ClientLaunchStep.StartFailed, ClientLaunchPresentation.ForStartError("CLIENT_LAUNCH_FAILED"));
    }
}
