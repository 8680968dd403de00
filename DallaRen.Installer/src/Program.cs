/*
 * Main picks one of four launch paths from the arguments: a preview run with an in-memory journal,
 * a device-mode helper that only sets an exit code, the Burn bootstrapper run, or a maintenance
 * run. Preview and maintenance show their UI on a new STA thread that Main joins. StartUi sets up
 * COM wrappers and starts the XAML application with a dispatcher-queue synchronization context.
 * SetupOptions and ChannelKnown are shared static state that Main sets for maintenance and
 * RememberChannel updates later.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using WinRT;
using WinRT.Interop;
using WixToolset.BootstrapperApplicationApi;
using Windows.Foundation;
using Windows.Storage;

namespace DallaRen.Installer;

static class Program
{
    internal static string? MaintenanceReadyToken { get; private set; }
    internal static bool ChannelKnown { get; private set; }
    /// <summary>
    /// Validation comes first, so an unknown channel throws before SetupOptions, ChannelKnown or
    /// the saved preferences change.
    /// </summary>
    internal static void RememberChannel(string channel)
    {
        if (!ReleaseTierPolicy.IsChannel(channel))
            throw new ArgumentException("installerInvalidOptions");
        SetupOptions = SetupOptions with { Channel = channel };
        ChannelKnown = true;
        SetupSourcePreferences.SaveChannel(SetupOptions, channel, SetupSourcePreferences.DefaultPath);
    }

    [MTAThread]
    static void Main(string[] args)
    {
        if (PreviewContext.TryParse(args, out var preview))
        {
            DiagnosticJournal.UseMemory("preview");
            var thread = new Thread(() => StartUi(preview.Controller, preview));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return;
        }
        // The helper needs exactly four arguments. NumberStyles.None rejects signs and spaces, so
        // a session of "-1" or a non-numeric pid yields exit code 5 without running the helper.
        if (args.Length == 4 && args[0] == "--device-mode-helper")
        {
            DiagnosticSession.Start("device-mode-helper", args);
            Environment.ExitCode = int.TryParse(args[2], NumberStyles.None,
                CultureInfo.InvariantCulture, out var session) &&
                long.TryParse(args[3], NumberStyles.None, CultureInfo.InvariantCulture, out var helperPid)
                    ? DeviceModeSwitch.RunHelper(args[1], session, helperPid).GetAwaiter().GetResult() : 5;
            DiagnosticSession.End(Environment.ExitCode);
            return;
        }
        // This matches only a whole "--maintenance" argument, so a lone "--maintenance-ready=..."
        // still takes the Burn path.
        if (!args.Contains("--maintenance"))
        {
            ManagedBootstrapperApplication.Run(new BurnController(StartUi));
            return;
        }
        // Split with a limit of 2 keeps everything after the first '=', so
        // "--maintenance-ready=a=b" gives "a=b". The token is null when the argument is absent.
        MaintenanceReadyToken = args.FirstOrDefault(value =>
            value.StartsWith("--maintenance-ready=", StringComparison.Ordinal))?.Split('=', 2)[1];
        try
        {
            SetupOptions = SetupSourcePreferences.Resolve(args, SetupSourcePreferences.DefaultPath);
        }
        catch (Exception error) when (SetupSourcePreferences.IsStartupError(error))
        {
            // A session is started just so it can close with exit code 87. Exceptions that are not
            // startup errors are not caught here.
            DiagnosticSession.Start("maintenance", args);
            DiagnosticSession.End(87);
            Environment.ExitCode = 87;
            if (SetupSourcePreferences.StartupNoticeKey(error) is { } noticeKey)
                StartupNotice.Show(noticeKey);
            return;
        }
        // The channel counts as known if the launch carried context or a saved preferences file
        // already exists.
        ChannelKnown = SetupOptions.HasContext ||
            File.Exists(SetupSourcePreferences.DefaultPath);
        DiagnosticSession.Start("maintenance", args, SetupOptions.Channel);
        var maintenanceThread = new Thread(() => StartUi(new MaintenanceController()));
        maintenanceThread.SetApartmentState(ApartmentState.STA);
        maintenanceThread.Start();
        maintenanceThread.Join();
        DiagnosticSession.End(Environment.ExitCode);
    }

    private static void StartUi(IInstallerController controller) =>
        StartUi(controller, null);

    private static void StartUi(IInstallerController controller,
        PreviewContext? preview)
    {
        ComWrappersSupport.InitializeComWrappers();
        Microsoft.UI.Xaml.Application.Start(initialization =>
        {
            // Awaits in the app then resume on this UI thread's dispatcher queue.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(
                    DispatcherQueue.GetForCurrentThread()));
            _ = new InstallerApp(controller, preview);
        });
    }

    /// <summary>
    /// These are the defaults until maintenance resolves options or RememberChannel replaces the
    /// channel.
    /// </summary>
    internal static SetupLaunchOptions SetupOptions { get; private set; } =
        new(null, "stable", "");
}
