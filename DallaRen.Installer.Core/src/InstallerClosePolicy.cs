namespace DallaRen.Installer;

/// <summary>
/// Decides whether closing the maintenance window must ask first, kept apart from WinUI so the
/// rule can be tested. Null means nothing would notice the window going away.
/// </summary>
public static class InstallerClosePolicy
{
    /// <summary>
    /// A running or failed-midway Windows change outranks the workspace's own notice; a running
    /// Windows change (native or composite) can only be minimised, never quit.
    /// </summary>
    public static CloseDecision? Decide(bool nativeBusy, bool canCancel, bool changingTarget,
        bool compositeRunning, string? noticeKey, bool exportBusy)
    {
        string? key = nativeBusy || changingTarget ? "installerHomeCloseNative"
            : noticeKey ?? (exportBusy ? "installerDiagnosticsCloseExporting" : null);
        return key is null ? null
            : new CloseDecision(key, nativeBusy && canCancel, nativeBusy || compositeRunning, exportBusy);
    }
}
