using System.Diagnostics;

namespace DallaRen.Installer;

/// <summary>
/// A process whose image lies under the install folder, so servicing would hit files in use.
/// Kind reads as ProcessSighting's (1 = a process image), so the window can show it as one.
/// </summary>
public sealed record ProcessBlocker(int Kind, uint Pid, uint Session)
{
    /// <summary>
    /// The shutdown event lives in the Local\ namespace, so only a client in this process's own
    /// session can be asked to exit through it.
    /// </summary>
    public bool CanRequestExit => Kind == 1 && Session == (uint)Process.GetCurrentProcess().SessionId;
}
