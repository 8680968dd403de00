using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace DallaRen.Installer.Tests;

/// <summary>The maintenance window's servicing jobs, through MaintenanceController as far as they run off Windows.</summary>
[Collection("DiagnosticJournal")]
public class MaintenanceControllerTests
{
    static readonly InstallOptions Selected = new(Path.Combine(Path.GetTempPath(), "DallaRen"), false, "en-US", true, true, "service");

    static (string Id, string Version, string Product, string Upgrade)[] Packages(string version) =>
    [
        ("dallaren-installer", version, "{0E1C6B2A-3F4D-4E5F-8A9B-0C1D2E3F4A5B}", ComponentIdentities.Maintenance.UpgradeCode),
        ("dallaren-client", version, "{1E1C6B2A-3F4D-4E5F-8A9B-0C1D2E3F4A5B}", ComponentIdentities.Client.UpgradeCode),
        ("device-service-host", version, "{2E1C6B2A-3F4D-4E5F-8A9B-0C1D2E3F4A5B}", ComponentIdentities.DeviceService.UpgradeCode),
    ];

    static JsonElement Receipt(string version, string bundleSha256) => JsonSerializer.SerializeToElement(new
    {
        schemaVersion = 2,
        kind = "NativeDeliveryReceipt",
        deliveryType = "full-native",
        packages = Packages(version).Select(p => new
        {
            componentId = p.Id, componentVersion = p.Version, packageRevision = p.Version, productCode = p.Product, upgradeCode = p.Upgrade,
        }),
        bundle = new { sha256 = bundleSha256 },
    });

    /// <summary>The machine as the registry would show it, with the given components installed at version.</summary>
    static NativeInstallationSnapshot Installed(string version, bool client)
    {
        NativeComponent Component(string nativeId, int index, bool installed) => installed
            ? new(nativeId, true, version, "", "service", "running", version, version, Packages(version)[index].Product,
                Packages(version)[index].Upgrade, true)
            : new(nativeId, false);
        return new(DateTimeOffset.Now, Component("client", 1, client), Component("device-service", 2, client), Component("maintenance", 0, true));
    }

    /// <summary>Stands in for the registry read that only Windows can do: the controller's review is open and ready.</summary>
    static void Ready(MaintenanceController controller, InstallOperation operation, InstallOptions options)
    {
        Assert.Equal(NativeCommandResult.Accepted, controller.NativeWorkflow.BeginReview(new(operation, options, "")));
        Assert.True(controller.NativeWorkflow.Publish(controller.NativeWorkflow.Stamp, new(InstallPhase.Welcome, "installerReady")));
    }

    static async Task<InstallSnapshot> Settled(MaintenanceController controller, InstallPhase phase)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (controller.Snapshot.Phase != phase && DateTime.UtcNow < deadline) await Task.Delay(20);
        return controller.Snapshot;
    }

    [Fact]
    public async Task AMachineThatCannotBeReadIsNeverServiced()
    {
        var connects = 0;
        Func<ICoordinatorClient> preview = () => { connects++; return new PreviewCoordinatorClient("installed"); };
        // Detection reads the registry, which is not here: the review ends Broken, never on a Welcome.
        var detecting = new MaintenanceController(preview);
        detecting.Detect();
        Assert.Equal("installerDetectionFailed", (await Settled(detecting, InstallPhase.Broken)).MessageKey);

        // A submitted review reads the machine again before anything is prepared or run.
        var starting = new MaintenanceController(preview);
        Ready(starting, InstallOperation.Install, Selected);
        Assert.Equal(NativeCommandResult.Accepted, starting.SubmitReview(starting.NativeWorkflow.Stamp));
        Assert.Equal("installerDetectionFailed", (await Settled(starting, InstallPhase.Broken)).MessageKey);
        Assert.Equal(0, connects);
    }

    [Fact]
    public void AReviewThatChangesNothingSaysSo()
    {
        var controller = new MaintenanceController(() => new PreviewCoordinatorClient("installed"));
        Ready(controller, InstallOperation.Modify, Selected);
        Assert.Equal(NativeCommandResult.NoChanges, controller.UpdateReview(Selected));
        var seen = controller.NativeWorkflow.Stamp;
        Assert.Equal(NativeCommandResult.Accepted, controller.UpdateReview(Selected with { DesktopShortcut = true }));
        Assert.True(controller.Options.DesktopShortcut);
        // A submit of the review as it stood before the change is stale: nothing starts and the review stays open.
        Assert.Equal(NativeCommandResult.StaleReview, controller.SubmitReview(seen));
        Assert.Equal(InstallPhase.Ready, controller.Snapshot.Phase);

        // A removal that selects nothing has no work (installerHomeNoChanges); an update to what is
        // installed is current and refused as up to date.
        Assert.False(NativeSelectionPolicy.HasChanges(InstallOperation.RemoveModules, Selected with { Client = false }, true, true));
        Assert.Equal(NativeUpdateVerdict.Current, NativeUpdatePolicy.Judge(Receipt("7.6.0", new string('0', 64)), Installed("7.6.0", true)));
        Assert.Equal("installerNativeUpToDate", NativeUpdatePolicy.RefusalKey("NATIVE_ALREADY_CURRENT"));
    }

    [Fact]
    public async Task APreparedBundleWhoseHashDoesNotMatchIsRefused()
    {
        // The deploy tool's stand-in serves the bundle and its receipt from this folder.
        var source = Directory.CreateTempSubdirectory("native-source").FullName;
        var bundle = Path.Combine(source, "DallaRen.exe");
        File.WriteAllText(bundle, "prepared bundle");
        var actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(bundle))).ToLowerInvariant();
        var receipt = Path.Combine(source, "native-receipt.json");
        Environment.SetEnvironmentVariable("DALLAREN_NATIVE_SOURCE_DIR", source);
        await using var coordinator = new CoordinatorClient(CoordinatorClientTests.Deploy,
            Directory.CreateTempSubdirectory("coordinator").FullName);
        var machine = Installed("7.6.0", false);

        async Task<NativeClientSource> Prepare()
        {
            // The controller's install path: resolve the selection, then prepare exactly it.
            var selection = await NativeServicingSelection.Resolve(coordinator, new SetupLaunchOptions(), "full-native",
                NativeServicingSelection.InstallClient, "installation-1", machine, default);
            var prepared = await NativeClientSource.Prepare(coordinator, new SetupLaunchOptions(), selection, machine, default);
            Assert.True(JsonElement.DeepEquals(selection.Receipt, prepared.Receipt));
            return prepared;
        }

        File.WriteAllText(receipt, JsonSerializer.Serialize(Receipt("7.6.0", actual)));
        var prepared = await Prepare();
        Assert.Equal((bundle, actual), (prepared.Executable, prepared.SHA256));

        // The reviewed receipt names another bundle than the one prepared.
        File.WriteAllText(receipt, JsonSerializer.Serialize(Receipt("7.6.0", new string('0', 64))));
        var refused = await Assert.ThrowsAsync<InvalidDataException>(Prepare);
        Assert.Equal("NATIVE_SOURCE_CHANGED", refused.Message);
    }

    [Fact]
    public async Task ARepairShowsTheBundlesProgressAndCompletesOnTheRepairedMachine()
    {
        async Task<(bool Running, bool Verifying, InstallSnapshot End)> Repair(NativeInstallationSnapshot machine, InstallOptions? options = null)
        {
            var controller = new MaintenanceController(() => new PreviewCoordinatorClient("installed"));
            Ready(controller, InstallOperation.Repair, options ??= Selected);
            var session = controller.NativeWorkflow;
            Assert.Equal(NativeCommandResult.Accepted, session.BeginAttempt(session.Stamp, out var attempt));
            var stamp = attempt!.Stamp;
            // The bundle's progress line while it runs, and a late one once its result is read back.
            var running = false; var verifying = false;
            await NativeMaintenanceExecution.Run(InstallOperation.Repair, "full-native", options,
                () => { running = session.ReportNativeProgress(stamp, new("install", 40, 1)) && controller.Snapshot.Progress == 40; return Task.FromResult(0); },
                () => { verifying = session.ReportNativeProgress(stamp, new("install", 80, 2)); return machine; },
                snapshot => session.Publish(stamp, snapshot), default);
            return (running, verifying, controller.Snapshot);
        }

        var machine = Installed("7.6.0", true);
        var repaired = machine with { Maintenance = machine.Maintenance with { RuntimeState = "installed" } };
        var done = await Repair(repaired);
        Assert.Equal((true, false, InstallPhase.Completed), (done.Running, done.Verifying, done.End.Phase));
        // A client whose files are still missing after the repair is no Done proof.
        var broken = await Repair(repaired with { Client = repaired.Client with { RuntimeState = "files-missing" } });
        Assert.Equal((InstallPhase.Failed, "NATIVE_READBACK_MISMATCH"), (broken.End.Phase, broken.End.ErrorCode));
        // With the client unticked the repair leaves it as it was: still installed is no mismatch.
        Assert.Equal(InstallPhase.Completed, (await Repair(repaired, Selected with { Client = false, DeviceService = false })).End.Phase);
    }

    [Fact]
    public void RemovalRunsThePolicyChainAndOnlyVerifiedBundles()
    {
        RegisteredDelivery a = new("{A}", "1.0.0", "a.exe"), b = new("{B}", "2.0.0", "b.exe"), c = new("{C}", "3.0.0", "c.exe");
        // The source first, the others by revision, and the delivery the maintenance receipt names last.
        Assert.Equal(new[] { b, c, a }, NativeRemovalChain.Order([c, a, b], "{b}", "1.0.0"));
        // Without a receipt the source itself runs last, once; without either the newest does.
        Assert.Equal(new[] { a, c, b }, NativeRemovalChain.Order([a, b, c, b], "{B}", ""));
        Assert.Equal(new[] { a, b, c }, NativeRemovalChain.Order([c, b, a], null!, ""));

        // A cached bundle is verified before it can join the chain: an unsigned one, a missing one
        // and one outside the path rules are all refused.
        Assert.True(NativeRemovalSource.IsTrustedDelivery("2.0.0", "2.0.0", "com.example-vendor", "DallaRen", true));
        Assert.False(NativeRemovalSource.IsTrustedDelivery("2.0.0", "2.0.0", "com.example-vendor", "DallaRen", false));
        var cached = Path.Combine(Directory.CreateTempSubdirectory("cache").FullName, "DallaRen.exe");
        Assert.False(MaintenanceController.IsTrusted(b with { CachePath = cached + ".missing.exe" }));
        var outside = Assert.Throws<InvalidDataException>(() => MaintenanceController.VerifyDelivery(b with { CachePath = Path.ChangeExtension(cached, ".EXE") }, null));
        Assert.Equal("NATIVE_REMOVAL_SOURCE_UNVERIFIED", outside.Message);
    }

    [Fact]
    public async Task AnInvalidModeIsRefusedAndAModeChangeNeedsAnInstalledDevice()
    {
        var controller = new MaintenanceController(() => new PreviewCoordinatorClient("installed"));
        Ready(controller, InstallOperation.Modify, Selected);
        var refused = Assert.Throws<ArgumentException>(() => controller.UpdateReview(Selected with { DeviceRuntimeMode = "desktop" }));
        Assert.Equal("installerEditorModeHint", refused.Message);
        Assert.Equal("service", controller.NativeWorkflow.Review!.Request.Options.DeviceRuntimeMode);
        // Session mode needs the client; the controller ties the device service to the client before validating.
        Assert.Throws<ArgumentException>(() => InstallerPolicy.Validate(Selected with { Client = false, DeviceRuntimeMode = "session" }));
        Assert.Equal(NativeCommandResult.Accepted, controller.UpdateReview(Selected with { DeviceRuntimeMode = "session" }));

        // A readable machine without the device service: the change is refused before anything is
        // configured (ConfigureDeviceMode runs this workflow on the registry's reading).
        var configured = false;
        Assert.Equal(NativeCommandResult.Accepted, await NativeModeWorkflow.Run(controller.NativeWorkflow, controller.Options, false,
            () => Installed("7.6.0", false), _ => { configured = true; throw new InvalidOperationException(); }));
        Assert.False(configured);
        Assert.Equal((InstallPhase.Failed, "NATIVE_READBACK_MISMATCH"), (controller.Snapshot.Phase, controller.Snapshot.ErrorCode));
    }
}
