// Stand-in for the WiX Burn engine API (the host that loads the bootstrapper application), written from
// this project's callers; it installs nothing. Burn reads its own switches from the command line and hands
// the rest to the application, which parses them into bundle variables and unknown arguments.
namespace WixToolset.BootstrapperApplicationApi;

/// <summary>The launch as Burn read it: the action and display level, plus what Burn left to the application.</summary>
public interface IBootstrapperCommand
{
    LaunchAction Action { get; }
    Display Display { get; }
    IMbaCommand ParseCommandLine();
}

/// <summary>The application's share of the command line.</summary>
public interface IMbaCommand
{
    /// <summary>Arguments that are neither Burn switches nor NAME=VALUE pairs, in launch order.</summary>
    string[] UnknownCommandLineArgs { get; }
    /// <summary>NAME=VALUE pairs, in launch order, split at the first '='.</summary>
    KeyValuePair<string, string>[] Variables { get; }
}

internal sealed record MbaCommand(string[] UnknownCommandLineArgs, KeyValuePair<string, string>[] Variables) : IMbaCommand;

internal sealed class BootstrapperCommand : IBootstrapperCommand
{
    private readonly string[] unknown;
    private readonly KeyValuePair<string, string>[] variables;

    private BootstrapperCommand(LaunchAction action, Display display, string? logPath, string[] unknown,
        KeyValuePair<string, string>[] variables)
    {
        Action = action;
        Display = display;
        LogPath = logPath;
        this.unknown = unknown;
        this.variables = variables;
    }

    public LaunchAction Action { get; }
    public Display Display { get; }
    /// <summary>The file after /log, which the host gives the engine as WixBundleLog.</summary>
    public string? LogPath { get; }

    // Fresh arrays on every call, so one caller's edits never reach another.
    public IMbaCommand ParseCommandLine() => new MbaCommand(unknown.ToArray(), variables.ToArray());

    /// <summary>
    /// Reads the switches Burn owns (/install /modify /repair /uninstall /help /? /quiet /passive /norestart
    /// /log f, with '/' or '-' and any case; the last action wins). An argument starting with '/' or '-' is
    /// never a variable, so "--setup-channel=x" stays an unknown argument; NAME=VALUE is a variable.
    /// </summary>
    public static BootstrapperCommand Parse(IReadOnlyList<string> args)
    {
        var action = LaunchAction.Install;
        var display = Display.Full;
        string? logPath = null;
        var unknown = new List<string>();
        var variables = new List<KeyValuePair<string, string>>();
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            if (arg.Length > 1 && arg[0] is '/' or '-')
            {
                switch (arg[1..].ToLowerInvariant())
                {
                    case "install": action = LaunchAction.Install; break;
                    case "modify": action = LaunchAction.Modify; break;
                    case "repair": action = LaunchAction.Repair; break;
                    case "uninstall": action = LaunchAction.Uninstall; break;
                    case "help" or "?": action = LaunchAction.Help; break;
                    case "quiet": display = Display.None; break;
                    case "passive": display = Display.Passive; break;
                    case "norestart": break;
                    // A /log without a file is left to the application as an unknown argument.
                    case "log" when i + 1 < args.Count: logPath = args[++i]; break;
                    default: unknown.Add(arg); break;
                }
            }
            else if (arg.IndexOf('=') > 0)
            {
                var parts = arg.Split('=', 2);
                variables.Add(new KeyValuePair<string, string>(parts[0], parts[1]));
            }
            else
            {
                unknown.Add(arg);
            }
        }
        return new BootstrapperCommand(action, display, logPath, unknown.ToArray(), variables.ToArray());
    }
}
