namespace DallaRen.Installer;

/// <summary>
/// A native process's terminal state.
/// </summary>
public sealed record NativeExitEvent(
    DiagnosticId AttemptId,
    NativeLaunchKind LaunchKind,
    int ExitCode,
    DiagnosticId ExitCodeHex,
    long ElapsedMs,
    DiagnosticPath LogPath
) : DiagnosticEvent {
    public override string Kind => "native.exit";

    /// <summary>
    /// Build the payload from raw values, formatting the exit code as hexadecimal.
    /// </summary>
    public static NativeExitEvent Of(string attemptId, NativeLaunchKind kind, int exitCode, long elapsedMs, string logPath)
        => new((DiagnosticId)attemptId, kind, exitCode, (DiagnosticId)$"0x{exitCode:X8}", elapsedMs, (DiagnosticPath)logPath);

    /// <summary>
    /// Only 0, 1641 and 3010 give Info, and only 1602 gives Warn. Every other code, negative ones
    /// included, is Error.
    /// </summary>
    public override DiagnosticLevel Level =>
        ExitCode is 0 or 1641 or 3010 ? DiagnosticLevel.Info
        : ExitCode == 1602 ? DiagnosticLevel.Warn
        : DiagnosticLevel.Error;
}
