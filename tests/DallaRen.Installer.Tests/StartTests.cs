using System.Reflection;
using Xunit;

namespace DallaRen.Installer.Tests;

/// <summary>How the program reads its start: preview options, setup source, the device-mode helper.</summary>
public class StartTests
{
    /// <summary>
    /// Runs Program.Main as the process would and returns its exit code. The diagnostic session it opens
    /// reads the Windows registry, so the session is marked started beforehand; nothing else is skipped.
    /// </summary>
    static int RunMain(params string[] args)
    {
        typeof(DiagnosticSession).GetField("started", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 1);
        try
        {
            typeof(Program).Assembly.EntryPoint!.Invoke(null, [args]);
            return Environment.ExitCode;
        }
        finally
        {
            Environment.ExitCode = 0;
        }
    }

    [Fact]
    public void PreviewContextAcceptsAScenarioAndRefusesBadOptions()
    {
        Assert.False(PreviewContext.TryParse(["--maintenance"], out var none));
        Assert.Null(none);
        var audit = Path.Combine(Path.GetTempPath(), "audit.json");
        Assert.True(PreviewContext.TryParse(
            ["--preview=installed", "--preview-language=en-US", "--preview-width=640", "--preview-audit=" + audit], out var preview));
        Assert.Equal(("installed", "en-US", 640, 800, audit),
            (preview!.Scenario, preview.Language, preview.Width, preview.Height, preview.AuditPath));

        void Refused(string code, params string[] args) =>
            Assert.Equal(code, Assert.Throws<ArgumentException>(() => PreviewContext.TryParse(args, out _)).Message);
        Refused("PREVIEW_ARGUMENT_INVALID", "--preview=installed", "--preview=installed");
        Refused("PREVIEW_SCENARIO_INVALID", "--preview=installed", "--preview-zoom=2");
        Refused("PREVIEW_AUDIT_PATH_INVALID", "--preview=installed", "--preview-audit=audit.json");
        Refused("PREVIEW_SIZE_INVALID", "--preview=installed", "--preview-width=639");
    }

    [Fact]
    public void PreviewThemeFollowsTheWindowsToggle()
    {
        // The system theme is drawn light, so the toggle goes dark and back; a scene opened next gets that theme.
        Assert.True(PreviewContext.TryParse(["--preview=installed"], out var preview));
        preview!.ToggleTheme();
        Assert.Equal("dark", preview.Theme);
        preview.ToggleTheme();
        Assert.Equal("light", preview.Theme);
    }

    [Fact]
    public void SetupSourceFollowsTheCommandLineAndRemembersIt()
    {
        var dir = Directory.CreateTempSubdirectory("setup-source").FullName;
        var path = Path.Combine(dir, "installation-source.json");
        var offline = Path.Combine(dir, "media");

        var given = SetupSourcePreferences.Resolve(["--setup-channel=beta", "--setup-offline-directory=" + offline], path);
        Assert.Equal(("beta", offline, true), (given.Channel, given.OfflineDirectory, given.HasContext));
        // Without source arguments the saved choice comes back, and other setup options still parse.
        var session = Guid.NewGuid().ToString("N");
        var saved = SetupSourcePreferences.Resolve(["--maintenance", "--setup-session=" + session], path);
        Assert.Equal(("beta", offline, session), (saved.Channel, saved.OfflineDirectory, saved.SessionId));
        // The channel alone is authoritative too, so the saved offline directory goes.
        SetupSourcePreferences.Resolve(["--setup-channel=stable"], path);
        var after = SetupSourcePreferences.Resolve([], path);
        Assert.Equal(("stable", ""), (after.Channel, after.OfflineDirectory));
    }

    [Fact]
    public void SetupSourceErrorsStopTheStartWith87()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("setup-source").FullName, "installation-source.json");
        File.WriteAllText(path, "{");
        var damaged = Assert.Throws<InvalidDataException>(() => SetupSourcePreferences.Resolve([], path));
        Assert.True(SetupSourcePreferences.IsStartupError(damaged));
        Assert.Equal("installerSourceDamaged", SetupSourcePreferences.StartupNoticeKey(damaged));
        var repeated = Assert.Throws<ArgumentException>(() =>
            SetupSourcePreferences.Resolve(["--setup-channel=beta", "--setup-channel=beta"], path));
        Assert.True(SetupSourcePreferences.IsStartupError(repeated));
        Assert.Null(SetupSourcePreferences.StartupNoticeKey(repeated));
        Assert.False(SetupSourcePreferences.IsStartupError(new InvalidOperationException()));
        // A repeated option is refused before anything is saved, and the window never opens.
        Assert.Equal(87, RunMain("--maintenance", "--setup-channel=beta", "--setup-channel=beta"));
    }

    [Fact]
    public void DeviceModeHelperExitsFiveOnABadNumber()
    {
        Assert.Equal(5, RunMain("--device-mode-helper", "pipe", "x", "1"));
        // Signs are refused too, so a negative pid never reaches the helper.
        Assert.Equal(5, RunMain("--device-mode-helper", "pipe", "1", "-1"));
    }

    [Fact]
    public void DeviceModeHandshakeRefusesAPeerThatIsNotTheHelper()
    {
        var image = Path.Combine(Path.GetTempPath(), "DallaRenInstaller.exe");
        var expected = new DeviceModeHandshake.Expected(4242, 638000000000000000, image, "S-1-5-21-1");
        var peer = new DeviceModeHandshake.ServerFacts(4242, expected.StartTicks, image.ToUpperInvariant(), "S-1-5-21-1", "S-1-5-21-1");
        Assert.Null(DeviceModeHandshake.ValidateServer(peer, expected));
        DeviceModeHandshake.ServerFacts[] strangers =
        [
            peer with { ProcessId = 4243 },
            peer with { StartTicks = expected.StartTicks + 1 },
            peer with { ImagePath = Path.Combine(Path.GetTempPath(), "other.exe") },
            peer with { ImagePath = "" },
            peer with { UserSid = "S-1-5-21-2" },
            peer with { PipeOwnerSid = "S-1-5-18" },
        ];
        Assert.All(strangers, stranger =>
            Assert.Equal(DeviceModeHandshake.PeerMismatch, DeviceModeHandshake.ValidateServer(stranger, expected)));
        // An expected identity that names no one matches no one.
        Assert.Equal(DeviceModeHandshake.PeerMismatch, DeviceModeHandshake.ValidateServer(peer, expected with { UserSid = "" }));
        Assert.Equal(DeviceModeHandshake.PeerMismatch, DeviceModeHandshake.ValidateServer(
            peer with { ProcessId = 0 }, expected with { ProcessId = 0 }));
    }
}
