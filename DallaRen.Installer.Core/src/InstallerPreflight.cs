using System.Collections.Generic;

namespace DallaRen.Installer;

/// <summary>
/// Audit-surface listener row: a loopback listener owned by the agent service process.
/// </summary>
public sealed record DeviceServiceListener(string Name, string Address, int Port);

/// <summary>
/// A process the lock remote may be running. Image is the executable path, or empty when not
/// visible.
/// </summary>
public sealed record DeviceRuntimeProcess(int ProcessId, string Name, string Image);

/// <summary>
/// The device-reachable inputs of the preflight veto, held as immutable facts so the veto
/// can be evaluated without a device.
/// </summary>
/// <param name="RuntimeLock">The lock's RuntimeProcessId DWORD; 0 when the lock is absent.</param>
/// <param name="ServiceProcessId">The agent service process.</param>
/// <param name="RuntimeMode">The lock's RuntimeMode string.</param>
/// <param name="BinaryPath">The lock's BinaryPath string.</param>
/// <param name="Processes">
///   Every <c>DallaRen.DeviceAgent</c> process.
/// </param>
/// <param name="Listeners">
///   Loopback listeners owned by the agent service process (<see cref="ServiceProcessId"/>).
/// </param>
/// <param name="Table">
///   The loopback TCP listener rows of the machine.
/// </param>
/// <remarks>
/// The lock's PID and image are not facts of this type.
/// </remarks>
public sealed record DevicePreflightFacts(
    int RuntimeLock,
    int ServiceProcessId,
    string RuntimeMode,
    string BinaryPath,
    IReadOnlyList<DeviceRuntimeProcess> Processes,
    IReadOnlyList<DeviceServiceListener> Listeners,
    IReadOnlyList<DiagnosticSources.TcpListenerRow> Table);

/// <summary>
/// Verdict of the device preflight probe. A non-empty <see cref="Code"/> blocks.
/// </summary>
public sealed record DevicePreflightResult(
    string Code,
    string Detail,
    bool PortsChecked = false,
    int Listeners = 0,
    int Conflicts = 0)
{
    /// <summary>
    /// Only Code decides blocking: Detail, PortsChecked and the listener and conflict counts never
    /// change the verdict. Any non-empty Code blocks, even whitespace, so a result that passes must
    /// carry an empty string. Code is read without a null check, so a null Code throws
    /// NullReferenceException here instead of being treated as a pass.
    /// </summary>
    public bool Blocks => Code.Length > 0;
}
