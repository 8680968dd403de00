namespace DallaRen.Installer;

/// <summary>
/// A setup-channel probe. It records the probe's verdict, or that the probe outlasted its bounded window and was
/// stopped. <see cref="LeadingCode"/> is the leading code of the probe's output.
/// </summary>
public sealed record SetupChannelProbeEvent(DiagnosticWord Channel, bool? Available, int? ExitCode, DiagnosticCode LeadingCode, bool Stopped, long ElapsedMs) : DiagnosticEvent
{
    public override string Kind => "setup.channel-probe";

    /// <summary>
    /// Info whenever the probe gave a verdict or was stopped. Warn only when it ended unstopped yet
    /// gave no verdict.
    /// </summary>
    public override DiagnosticLevel Level => Available is not null || Stopped ? DiagnosticLevel.Info : DiagnosticLevel.Warn;
}
