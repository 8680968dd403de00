using System.Collections.Generic;

namespace DallaRen.Installer;

/// <summary>
/// A native process launch. Paired with <see cref="NativeExitEvent"/> by AttemptId
/// so an orphaned attempt (no matching exit) is detectable.
/// <paramref name="SignatureOk"/> is tri-state: null when no signature verification result is
/// available for the launch.
/// </summary>
public sealed record NativeLaunchEvent(
    DiagnosticId AttemptId,
    NativeLaunchKind LaunchKind,
    DiagnosticPath Executable,
    DiagnosticId Sha256,
    bool? SignatureOk,
    IReadOnlyList<DiagnosticArgument> Arguments,
    DiagnosticPath LogPath,
    DiagnosticHash ProgressToken
) : DiagnosticEvent {
    /// <summary>
    /// The launch record keeps the inherited Level. Only the exit record derives its level from the
    /// process outcome.
    /// </summary>
    public override string Kind => "native.launch";
}
