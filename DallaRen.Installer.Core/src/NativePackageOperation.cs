/*
 * Records of native component install state; a snapshot groups the client, device service and
 * maintenance components with their check time and an error code that defaults to empty.
 */
using System.Text.Json;

namespace DallaRen.Installer;

public sealed record NativeComponent(
    string Id, bool Installed, string Version = "", string Path = "",
    string RuntimeMode = "", string RuntimeState = "unknown",
    string PackageRevision = "", string NativeDeliveryRevision = "",
    string ProductCode = "", string UpgradeCode = "",
    bool PackageRegistered = false, string ConfigPath = "", string StateDirectory = "")
{
    /// <summary>
    /// A non-empty PackageRevision wins; otherwise Version is used, so an empty revision with
    /// Version "2.1" yields "2.1".
    /// </summary>
    public string ServicingVersion =>
        PackageRevision.Length > 0 ? PackageRevision : Version;
}

public sealed record NativeInstallationSnapshot(
    DateTimeOffset CheckedAt, NativeComponent Client,
    NativeComponent DeviceService, NativeComponent Maintenance,
    string ErrorCode = "");
