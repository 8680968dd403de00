using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace DallaRen.Installer.Tests;

/// <summary>Online setup's channel probe and preparation on the release helper's stand-in (stubs/metadata-helper).</summary>
public class OnlinePreparationTests
{
    static readonly InstallOptions Options = new("/opt/dallaren", false, "en", true, false, "service");

    /// <summary>The app starts metadata-helper.exe beside itself; on Linux that is the stand-in's apphost, renamed.</summary>
    static string Helper()
    {
        var helper = Path.Combine(AppContext.BaseDirectory, "metadata-helper.exe");
        if (!OperatingSystem.IsWindows() && !File.Exists(helper))
            File.Copy(Path.Combine(AppContext.BaseDirectory, "metadata-helper"), helper);
        return helper;
    }

    /// <summary>A release folder as the stand-in reads it; a channel given no version has no release.json.</summary>
    static string Releases(string channel, string? version)
    {
        var releases = Directory.CreateTempSubdirectory("releases").FullName;
        var folder = Directory.CreateDirectory(Path.Combine(releases, channel)).FullName;
        if (version is not null)
        {
            File.WriteAllText(Path.Combine(folder, "release.json"), $$"""{"version":"{{version}}","installer":"X.exe"}""");
            File.WriteAllText(Path.Combine(folder, "X.exe"), "installer " + version);
        }
        return releases;
    }

    static async Task<T> WithReleases<T>(string releases, Func<Task<T>> run)
    {
        Helper();
        var saved = Environment.GetEnvironmentVariable("DALLAREN_RELEASE_DIR");
        Environment.SetEnvironmentVariable("DALLAREN_RELEASE_DIR", releases);
        try { return await run(); }
        finally { Environment.SetEnvironmentVariable("DALLAREN_RELEASE_DIR", saved); }
    }

    /// <summary>A windowed setup on stable with the choice offered, once its probe has answered.</summary>
    static Task<OnlinePreparationController> Probed(string releases) => WithReleases(releases, async () =>
    {
        var temp = Directory.CreateTempSubdirectory("online").FullName;
        var controller = new OnlinePreparationController(Options, new SetupLaunchOptions(), false, null,
            Path.Combine(temp, "setup.log"), () => { }, _ => { }, readInstalledVersion: () => null, sessionsDirectory: temp);
        controller.AttachWindow(0);
        controller.Detect();
        await controller.SettleChannelAsync(TimeSpan.FromSeconds(30), CancellationToken.None);
        return controller;
    });

    /// <summary>The helper exchange PrepareCore runs, with the command it builds (its own paths swapped for temp ones).</summary>
    static Task<HelperProtocol.Result> Prepare(string releases, string root, List<SetupProgressMessage> progress) => WithReleases(releases, async () =>
    {
        var journal = new SetupProgressJournal(Path.Combine(root, "setup-progress.jsonl"));
        var command = new MetadataCommand("prepare", JsonSerializer.SerializeToElement(OperationConfig.From(Options,
                Path.Combine(root, "machine"), Path.Combine(root, "packages"),
                Path.Combine(AppContext.BaseDirectory, "setup-bootstrap-config.json"),
                Path.Combine(root, "manifests"), journal, "S-1-5-21-1-2-3-1001")),
            BootId: "unknown", ChannelChoice: "stable");
        using var helper = Process.Start(GoChildProcess.StartInfo(Helper()))!;
        return await HelperProtocol.RunAsync(helper, command, message =>
        {
            journal.Progress("setup-test", message);
            progress.Add(message);
        });
    });

    [Fact]
    public async Task ChannelProbeSetsTheChoiceFromTheHelpersAnswer()
    {
        // Stable unpublished: the helper answers false and setup falls back to beta.
        Assert.Equal(new SetupChannelChoice("beta", false), (await Probed(Releases("stable", null))).ChannelChoice);
        Assert.Equal(new SetupChannelChoice("stable", true), (await Probed(Releases("stable", "2.4.1"))).ChannelChoice);
        // A helper that fails (no release folder) gives no answer, so nobody is moved off stable.
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Assert.Equal(new SetupChannelChoice("stable", true), (await Probed(missing)).ChannelChoice);
    }

    [Fact]
    public async Task AnUnknownOrUnpublishedChannelIsRefused()
    {
        var controller = await Probed(Releases("stable", null));
        controller.ChooseChannel("nightly");
        controller.ChooseChannel("stable");
        Assert.Equal("beta", controller.ChannelChoice!.Selected);

        controller = await Probed(Releases("stable", "2.4.1"));
        controller.ChooseChannel("beta");
        Assert.Equal("beta", controller.ChannelChoice!.Selected);
    }

    [Fact]
    public async Task PrepareLaysOutTheReleaseAndReachesTheHandOver()
    {
        var root = Directory.CreateTempSubdirectory("prepare").FullName;
        var progress = new List<SetupProgressMessage>();
        var result = await Prepare(Releases("stable", "2.4.1"), root, progress);

        Assert.Equal(Path.Combine(root, "packages", "stable", "2.4.1", "X.exe"), result.HandoffPath);
        // What the journal records for the package is the digest of the file that is launched.
        var recorded = Convert.ToHexString(result.Sha256Bytes)[..64].ToLowerInvariant();
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(result.HandoffPath))), recorded);
        Assert.All(progress, message => Assert.True(message.IsValid));
        Assert.Equal(progress.Count, File.ReadAllLines(Path.Combine(root, "setup-progress.jsonl")).Length);

        // Nothing sends it to another authority, and the installer is started with the event it signals.
        Assert.False(InstallerAuthority.ShouldUseExternalAuthority(TrustedLaunchProve.AuthenticodeOnly()));
        Assert.Equal(Go.Kernel32Restart.ProcessKind.Installer, result.Plan.Execution.Kind);
        var arguments = GoContract.ArgumentsForNativeHandoff(result.Handoff, Path.Combine(root, "child.log"), result.NetworkRoute);
        Assert.Equal(MaintenanceHandoff.EventName(result.Handoff.ReadyToken), GoContract.ParseNativeLaunch(arguments).ReadyName);
        var start = GoContract.StartInfo(result.HandoffPath, JsonSerializer.Serialize(result.Plan), arguments, Path.GetDirectoryName(result.HandoffPath));
        Assert.Equal(result.HandoffPath, start.FileName);
        Assert.Contains("2.4.1", start.Environment[GoContract.PlanVariable]);
    }

    [Fact]
    public async Task AHelperFailureIsClassifiedToItsCode()
    {
        var root = Directory.CreateTempSubdirectory("prepare").FullName;
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        foreach (var (releases, code, network) in new[]
        {
            (Releases("beta", "2.4.1"), "CHANNEL_UNAVAILABLE", false),
            (missing, "DISTRIBUTION_UNREACHABLE", true),
        })
        {
            var error = await Assert.ThrowsAsync<IOException>(() => Prepare(releases, root, []));
            // As PrepareCore's catch reads it: the helper's code is kept, and only a network code adds the network probe.
            Assert.Equal(code, DiagnosticCode.Failure(error, "INSTALLER_PREPARATION_FAILED").ErrorKey);
            Assert.Equal(network, NativeAuthority.ReportsNetworkFailureCode(error.Message));
            Assert.Equal(network ? SetupFailurePresentation.NetworkKey : SetupFailurePresentation.FailedKey,
                SetupFailurePresentation.Key(error.Message));
        }
    }

    [Fact]
    public async Task AFailedPrepareIsSettledSoARetryStartsAfresh()
    {
        // Here the prepare fails once its session is recorded (no Windows identity); the record it leaves is what a retry meets.
        var sessions = Directory.CreateTempSubdirectory("online").FullName;
        var controller = new OnlinePreparationController(Options, new SetupLaunchOptions(), false, null,
            Path.Combine(sessions, "setup.log"), () => { }, _ => { }, canHandOff: () => true, sessionsDirectory: sessions);
        await controller.RunSilent();
        Assert.Equal(InstallPhase.Error, controller.Snapshot.Phase);
        using var record = JsonDocument.Parse(File.ReadAllText(Path.Combine(sessions, "csharp", "current.json")));
        var stage = record.RootElement.GetProperty("stage").GetString();
        Assert.Equal(SetupResumeDecision.Skip, SetupResumePolicy.Classify(stage, null, Guid.NewGuid(), () => 0));
    }

    [Fact]
    public async Task ACancelDuringThePrepareEndsCancelled()
    {
        var sessions = Directory.CreateTempSubdirectory("online").FullName;
        var controller = new OnlinePreparationController(Options, new SetupLaunchOptions(), false, null,
            Path.Combine(sessions, "setup.log"), () => { }, _ => { }, sessionsDirectory: sessions);
        var ended = new TaskCompletionSource<InstallSnapshot>();
        controller.Changed += snapshot => { if (snapshot.Phase == InstallPhase.Error) ended.TrySetResult(snapshot); };
        controller.Start(InstallOperation.None);
        // What the stopped run then throws (a killed helper's exit, here the missing Windows identity) is not shown as a failure.
        controller.Cancel();
        var result = await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(("installerErrorSetupCancelled", "SETUP_CANCELLED", 1602), (result.MessageKey, result.Detail, result.ExitCode));
    }

    [Fact]
    public async Task ASetupLeftUnfinishedIsShownAndKeptUntilARestart()
    {
        // The record a window closed mid-prepare leaves; off Windows the boot id is unreadable here too.
        var sessions = Directory.CreateTempSubdirectory("online").FullName;
        var journal = Path.Combine(Directory.CreateDirectory(Path.Combine(sessions, "csharp")).FullName, "current.json");
        File.WriteAllText(journal, """{"schemaVersion":1,"stage":"starting","bootId":"unknown","session":"s"}""");
        var controller = new OnlinePreparationController(Options, new SetupLaunchOptions(), false, null,
            Path.Combine(sessions, "setup.log"), () => { }, _ => { }, sessionsDirectory: sessions);
        var ended = new TaskCompletionSource<InstallSnapshot>();
        controller.Changed += snapshot => { if (snapshot.Phase == InstallPhase.Error) ended.TrySetResult(snapshot); };
        controller.Start(InstallOperation.None);
        var result = await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(("installerSetupPreviousUnfinished", 3010, false), (result.MessageKey, result.ExitCode, controller.CanRetry));
        Assert.Contains("\"starting\"", File.ReadAllText(journal));
    }

    [Fact]
    public void PreviewSetupStepsShowTheirProgressAndBytes()
    {
        foreach (var (scenario, percent, stage) in new[] { ("setup-checking", 63, "verify"), ("setup-preparing", 44, "prepare-tool") })
        {
            Assert.True(PreviewContext.TryParse(["--preview=" + scenario], out var preview));
            var setup = new PreviewPreparationController(preview!);
            setup.Detect();
            Assert.Equal(percent, PreparationStages.PhasePercentage(setup.Snapshot));
            Assert.Equal(stage, PreparationStages.PhaseSample(setup.Snapshot)?.Stage);
        }
    }
}
