namespace DallaRen.Installer;

/// <summary>
/// The native setup choices that every flow carries, so a review, a plan and the read-back
/// compare the same selection.
/// </summary>
public sealed record InstallOptions(
    string InstallFolder,
    bool DesktopShortcut,
    string Language,
    bool Client,
    bool DeviceService,
    string DeviceRuntimeMode);
