using WixToolset.BootstrapperApplicationApi;
using Xunit;

namespace DallaRen.Installer.Tests;

/// <summary>The bundle's jobs through BurnController on the stand-in engine, and the rules it plans by.</summary>
public class BurnControllerTests
{
    /// <summary>
    /// BurnController reads HKLM at launch and its read-back sees the real machine, so its runs need
    /// Windows and a machine without DallaRen.
    /// </summary>
    public sealed class WindowsFactAttribute : FactAttribute
    {
        public WindowsFactAttribute()
        {
            // xUnit skips a fact whose Skip is set, so the catalog is only read on Windows, where
            // the else branch can run.
            if (!OperatingSystem.IsWindows()) Skip = "BurnController reads the registry (Windows only).";
            else if (InstallationCatalog.AnyInstalled(InstallationCatalog.Read())) Skip = "DallaRen is installed here.";
        }
    }

    /// <summary>
    /// The order is relied on: planned-state and executed-package assertions compare sequences in
    /// this order, maintenance first.
    /// </summary>
    private static readonly string[] Packages = ["DallaRenMaintenanceMsi", "DallaRenMsi", "DallaRenDeviceMsi"];

    /// <summary>
    /// The one flag fills both product selections, so a test picks client and device service
    /// together; the install folder is a fixed name under the temp path.
    /// </summary>
    private static InstallOptions Choice(bool client) =>
        new(Path.Combine(Path.GetTempPath(), "DallaRenBurnTest"), false, "en-US", client, client, "service");

    /// <summary>
    /// Every package starts in the same state, so a test chooses a fresh or fully installed machine
    /// with one value.
    /// </summary>
    private static StandInEngine Bundle(PackageState state)
    {
        var engine = new StandInEngine();
        engine.Packages.AddRange(Packages.Select(id => new StandInPackage(id, state)));
        return engine;
    }

    /// <summary>
    /// One interactive launch: the UI detects, presses Start when asked to, waits for the end and closes.
    /// The journal goes to memory, as the first sink wins over the one DiagnosticSession would open.
    /// </summary>
    private static (int Exit, InstallSnapshot Final) Launch(StandInEngine engine, string[] args, bool pressStart = false,
        Action<InstallSnapshot, bool>? seen = null)
    {
        DiagnosticJournal.UseMemory("native-bundle");
        var done = new ManualResetEventSlim();
        // The lambda is the UI body, run by the bootstrapper against the controller; Launch
        // returns only once it has quit.
        var controller = new BurnController(ui =>
        {
            ui.Changed += value =>
            {
                seen?.Invoke(value, ui.CanCancel);
                // Only these four phases end the wait; any other snapshot is just passed to seen.
                if (value.Phase is InstallPhase.Completed or InstallPhase.Failed or InstallPhase.Cancelled or InstallPhase.RestartRequired)
                    done.Set();
            };
            ui.Detect();
            // Start is pressed only when detection left the UI Ready, with the operation detection
            // chose.
            if (pressStart && ui.Snapshot.Phase == InstallPhase.Ready) ui.Start(ui.Snapshot.Operation);
            // The 30-second cap keeps a run that never ends from hanging the suite; Quit still
            // runs and the assertions then fail.
            done.Wait(TimeSpan.FromSeconds(30));
            ui.Quit();
        });
        // The exit code comes from the engine run, while the snapshot is read after Run returns,
        // so both describe the same end.
        var exit = ManagedBootstrapperApplication.Run(controller, engine, args);
        return (exit, controller.Snapshot);
    }

    [WindowsFact]
    public void InstallPlansTheChosenPackagesAndReportsItsEnd()
    {
        foreach (var client in new[] { true, false })
        {
            // Each choice gets a fresh engine, so planned states from the first pass cannot leak
            // into the second.
            var engine = Bundle(PackageState.Absent);
            // A restart ends the run before read-back, which would find nothing the stand-in "installed".
            engine.ApplyRestart = ApplyRestart.RestartRequired;
            var (exit, final) = Launch(engine, NativeSelectionPolicy.Arguments(InstallOperation.Install, Choice(client)));

            var product = client ? RequestState.Present : RequestState.None;
            // Maintenance is Present either way; the two product packages follow the client
            // choice, Present when chosen and None when not.
            Assert.Equal([RequestState.Present, product, product], Packages.Select(id => engine.PlannedStates[id]));
            // 3010 is the Windows Installer restart-required code, expected both in the snapshot
            // and as the process exit code.
            Assert.Equal((InstallPhase.RestartRequired, 3010, 3010), (final.Phase, final.ExitCode, exit));
        }
    }

    [WindowsFact]
    public void UninstallPlansRemovalAndCompletesOnReadBack()
    {
        var engine = Bundle(PackageState.Present);
        var (exit, final) = Launch(engine, NativeSelectionPolicy.Arguments(InstallOperation.Uninstall, Choice(false)));

        Assert.All(Packages, id => Assert.Equal(RequestState.Absent, engine.PlannedStates[id]));
        // Sequence equality also checks order: the packages ran maintenance, client, device.
        Assert.Equal(Packages, engine.ExecutedPackages);
        // WindowsFact guarantees no DallaRen here, so the read-back after removal finds nothing
        // and confirms it.
        Assert.Equal((InstallPhase.Completed, "installerCompleted", 0), (final.Phase, final.MessageKey, exit));
    }

    [WindowsFact]
    public void FailingApplyReportsFailedWithItsExitCode()
    {
        var engine = Bundle(PackageState.Absent);
        // unchecked is needed because 0x80070643 does not fit an int as a constant; its low word
        // 0x643 is 1603, the code the test expects back.
        engine.ApplyStatus = unchecked((int)0x80070643);
        var (exit, final) = Launch(engine, NativeSelectionPolicy.Arguments(InstallOperation.Install, Choice(true)));

        Assert.Equal((InstallPhase.Failed, "installerFailed", 1603, 1603), (final.Phase, final.MessageKey, final.ExitCode, exit));
    }

    [WindowsFact]
    public void UnknownVariableArgumentOrFlagValueIsRefused()
    {
        // An unknown variable, an unknown switch and a known variable with a value other than the
        // accepted ones.
        foreach (var args in new[] { ["Channel=beta"], ["/silent"], new[] { "ClientSelected=yes" } })
        {
            var engine = Bundle(PackageState.Absent);
            var (exit, final) = Launch(engine, args);

            // 87 is the Windows invalid-parameter code; the refusal happens before any planning.
            Assert.Equal((InstallPhase.Failed, "installerInvalidOptions", 87), (final.Phase, final.MessageKey, exit));
            // A null PlannedAction means the engine was never asked to plan.
            Assert.Null(engine.PlannedAction);
        }
    }

    [WindowsFact]
    public void PreparationPlansOnlyTheMaintenancePackage()
    {
        // A plain interactive launch prepares the maintenance tool, as every maintenance-only launch does.
        var engine = Bundle(PackageState.Absent);
        var handoff = new List<bool>();
        // Records CanCancel only on the verifying message, so the list holds one entry per time
        // that step was shown.
        var (_, final) = Launch(engine, [], pressStart: true,
            (value, canCancel) => { if (value.MessageKey == "installerSetupVerifying") handoff.Add(canCancel); });

        // Product packages are only cached during preparation; maintenance alone is requested
        // present.
        Assert.Equal([RequestState.Present, RequestState.Cache, RequestState.Cache], Packages.Select(id => engine.PlannedStates[id]));
        Assert.Equal(["DallaRenMaintenanceMsi"], engine.ExecutedPackages);
        // The stand-in installed no tool, so the handoff's read-back refuses to open one.
        Assert.Equal((InstallPhase.Failed, "installerSetupOpenFailed"), (final.Phase, final.MessageKey));
        // The handoff to the tool cannot be cancelled.
        Assert.Equal([false], handoff);
    }

    [Theory]
    [InlineData(InstallOperation.Install, false, true, NativePackageRequest.Unchanged)]
    [InlineData(InstallOperation.Modify, false, true, NativePackageRequest.Remove)]
    [InlineData(InstallOperation.Modify, false, false, NativePackageRequest.Unchanged)]
    [InlineData(InstallOperation.RemoveModules, true, false, NativePackageRequest.Unchanged)]
    [InlineData(InstallOperation.RemoveModules, true, true, NativePackageRequest.Remove)]
    [InlineData(InstallOperation.Repair, true, false, NativePackageRequest.Install)]
    [InlineData(InstallOperation.Uninstall, true, false, NativePackageRequest.Remove)]
    public void SelectionMapsOntoTheProductPackages(InstallOperation operation, bool selected, bool installed, NativePackageRequest request)
    {
        // A pure mapping: no engine, registry or Windows is involved.
        Assert.Equal(request, NativeSelectionPolicy.PackageRequest(operation, selected, installed));
    }

    [Fact]
    public void AReviewEditTheWorkflowRefusesLeavesTheOptionsAlone()
    {
        // Outside a Ready review (none open, or an attempt running) the edit is refused and the
        // options the worker plans from stay as they were.
        var controller = new BurnController(_ => { });
        // The no-op UI body never detects, so no review is open when the edit arrives.
        var before = controller.Options;
        Assert.Equal(NativeCommandResult.InvalidState, controller.UpdateReview(Choice(false)));
        // Options is compared by value, so any change to the chosen options would fail here.
        Assert.Equal(before, controller.Options);
    }

    [Fact]
    public void OnlyARealChangeIsPlanned()
    {
        // With the same options, Modify reports no change for (true, true) but a change for (true,
        // false).
        Assert.False(NativeSelectionPolicy.HasChanges(InstallOperation.Modify, Choice(true), true, true));
        Assert.True(NativeSelectionPolicy.HasChanges(InstallOperation.Modify, Choice(true), true, false));
        Assert.False(NativeSelectionPolicy.HasChanges(InstallOperation.RemoveModules, Choice(true), false, false));
        // Repair counts as a change on the very inputs that gave Modify none.
        Assert.True(NativeSelectionPolicy.HasChanges(InstallOperation.Repair, Choice(true), true, true));
    }

    [Fact]
    public void ArgumentsCarryTheChoiceAsBurnVariables()
    {
        // The device service follows the client, whatever was asked.
        var modify = NativeSelectionPolicy.Arguments(InstallOperation.Modify, Choice(true) with { DeviceService = false });
        // The first argument is the Burn action; Modify goes through /install, with ModifyModules
        // marking it.
        Assert.Equal("/install", modify[0]);
        // Subset checks these entries are present regardless of order or extra arguments.
        Assert.Subset(modify.ToHashSet(), new HashSet<string> { "ClientSelected=1", "DeviceSelected=1", "ModifyModules=1", "RemoveModules=0", "ApplySelection=1" });
        Assert.Equal("/uninstall", NativeSelectionPolicy.Arguments(InstallOperation.Uninstall, Choice(false))[0]);
        // Background runs end with the quiet and no-restart switches.
        Assert.Equal(["/quiet", "/norestart"], NativeSelectionPolicy.BackgroundArguments(InstallOperation.Repair, Choice(true))[^2..]);
        // A language Arguments does not accept throws rather than reaching the bundle.
        Assert.Throws<ArgumentException>(() => NativeSelectionPolicy.Arguments(InstallOperation.Install, Choice(true) with { Language = "fr-FR" }));
    }

    [Fact]
    public void LaunchFlagsAndInstalledRevisionsPickTheOperation()
    {
        // The flags are checked in order, so the first true one wins: uninstall over repair over
        // module removal.
        Assert.Equal(InstallOperation.Uninstall, NativeStartupPolicy.ExplicitOperation(true, true, true, true));
        Assert.Equal(InstallOperation.Repair, NativeStartupPolicy.ExplicitOperation(false, true, true, true));
        Assert.Equal(InstallOperation.RemoveModules, NativeStartupPolicy.ExplicitOperation(false, false, true, true));
        // With no flag set the result is null, leaving the choice to DetectedOperation.
        Assert.Null(NativeStartupPolicy.ExplicitOperation(false, false, false, false));

        // Only the client's presence and version vary; device service and maintenance are absent
        // in every case.
        NativeInstallationSnapshot Client(string? version) => new(DateTimeOffset.Now,
            new("client", version is not null, version ?? ""), new("device-service", false), new("maintenance", false));
        Assert.Equal(InstallOperation.Install, NativeStartupPolicy.DetectedOperation(Client(null), "2.0.0", "2.0.0"));
        // Versions compare numerically: 1.10.0 is older than 2.0.0, so an upgrade, not a repair.
        Assert.Equal(InstallOperation.Upgrade, NativeStartupPolicy.DetectedOperation(Client("1.10.0"), "2.0.0", "2.0.0"));
        Assert.Equal(InstallOperation.Repair, NativeStartupPolicy.DetectedOperation(Client("2.0.0"), "2.0.0", "2.0.0"));
    }

    [Theory]
    [InlineData(false, null, false, false, null, PreparationIntent.Install)]
    [InlineData(false, null, false, true, null, PreparationIntent.Repair)]
    [InlineData(true, "2.0.9", true, true, null, PreparationIntent.Update)]
    [InlineData(true, "2.1.0.7", true, true, null, PreparationIntent.Open)]
    [InlineData(true, "2.1.0", false, true, null, PreparationIntent.Repair)]
    [InlineData(true, "2.2.0", false, true, null, PreparationIntent.NewerDamaged)]
    [InlineData(true, "garbage", true, true, null, PreparationIntent.Unavailable)]
    [InlineData(true, "2.1.0", true, true, "NATIVE_INSPECTION_UNAVAILABLE", PreparationIntent.Unavailable)]
    public void PreparationChoosesFromTheInstalledTool(bool registered, string? version, bool healthy, bool packagePresent,
        string? error, PreparationIntent intent)
    {
        var health = new MaintenanceHealth(registered, version, @"C:\DallaRen\maintenance.exe", healthy, error);
        Assert.Equal(intent, PreparationPolicy.Choose("2.1.0", health, packagePresent));
    }

    [Fact]
    public void TheBundledToolReadsBackAsOpenAfterItsInstall()
    {
        // The downgrade check reads the catalog's revision, the read-back after the install the assembly's.
        var installed = new MaintenanceHealth(true, ReleaseVersion.Revision("maintenance"), @"C:\DallaRen\maintenance.exe", true, null);
        // Choose is called without packagePresent here, so its default applies.
        Assert.Equal(PreparationIntent.Open, PreparationPolicy.Choose(ReleaseVersion.MaintenanceRevision, installed));
    }

    [Fact]
    public void PreparationAppliesOnlyTheMaintenancePackage()
    {
        Assert.Equal(NativePackageRequest.Present, PreparationPolicy.PackageRequest("DallaRenMaintenanceMsi", PreparationIntent.Update));
        Assert.Equal(NativePackageRequest.Repair, PreparationPolicy.PackageRequest("DallaRenMaintenanceMsi", PreparationIntent.Repair));
        Assert.Equal(NativePackageRequest.Keep, PreparationPolicy.PackageRequest("DallaRenMaintenanceMsi", PreparationIntent.Open));
        // Product packages are kept even for an Install intent: preparation touches only
        // maintenance.
        Assert.Equal(NativePackageRequest.Keep, PreparationPolicy.PackageRequest("DallaRenMsi", PreparationIntent.Install));
        // A running tool is waited for only when its package is about to change.
        Assert.True(PreparationPolicy.RequiresToolExit(PreparationIntent.Update, true));
        Assert.False(PreparationPolicy.RequiresToolExit(PreparationIntent.Open, true));
    }

    [Fact]
    public void PreparationRoutesAfterDetection()
    {
        // An interactive launch waits for its button; the rerun the button starts applies.
        Assert.Equal(PreparationNext.None, PreparationFlow.AfterDetection(true, false, PreparationIntent.Install));
        Assert.Equal(PreparationNext.Apply, PreparationFlow.AfterDetection(true, true, PreparationIntent.Install));
        Assert.Equal(PreparationNext.OpenExisting, PreparationFlow.AfterDetection(false, false, PreparationIntent.Open));
        // An update that cannot be handed off blocks instead of applying.
        Assert.Equal(PreparationNext.Blocked, PreparationFlow.AfterDetection(false, false, PreparationIntent.Update, canHandOff: false));
        // Nothing to apply or open: BurnController fails a silent run on it.
        Assert.Equal(PreparationNext.Informational, PreparationFlow.AfterDetection(false, false, PreparationIntent.NewerDamaged, false));
        Assert.True(PreparationFlow.HandoffAfterApply(true, InstallPhase.Completed));
        // A restart-required end does not hand off, nor does a run that does not want a handoff
        // even when it completed.
        Assert.False(PreparationFlow.HandoffAfterApply(true, InstallPhase.RestartRequired));
        Assert.False(PreparationFlow.HandoffAfterApply(false, InstallPhase.Completed));
    }
}
