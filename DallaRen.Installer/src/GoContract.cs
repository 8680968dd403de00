using System.Diagnostics;

namespace DallaRen.Installer;

/// <summary>
/// How setup starts the installer the release helper prepared, and reads back from that command the
/// ready event the installer signals once maintenance is up.
/// </summary>
internal static class GoContract
{
    public const string PlanVariable = "DALLAREN_SETUP_PLAN";

    /// <summary>The helper's own arguments, the log setup reads after a failure, and the ready token.</summary>
    public static string[] ArgumentsForNativeHandoff(Go.Handoff handoff, string log, string? route) =>
        [.. handoff.Arguments, "/log", log, "--setup-ready=" + handoff.ReadyToken];

    public static (string ReadyName, string? Log) ParseNativeLaunch(IReadOnlyList<string> arguments)
    {
        var ready = arguments.LastOrDefault(argument => argument.StartsWith("--setup-ready=", StringComparison.Ordinal))
            ?? throw new InvalidDataException("NATIVE_LAUNCH_READY_MISSING");
        var log = arguments.ToList().LastIndexOf("/log") is var at and >= 0 && at + 1 < arguments.Count ? arguments[at + 1] : null;
        return (MaintenanceHandoff.EventName(ready["--setup-ready=".Length..]), log);
    }

    /// <summary>The plan travels in the environment, where the installer reads what it is to do.</summary>
    public static ProcessStartInfo StartInfo(string executable, string plan, IEnumerable<string> arguments, string? directory)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = directory ?? "" };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment[PlanVariable] = plan;
        return start;
    }
}
