namespace DallaRen.Installer;

/// <summary>
/// A completed removal resolves in one fixed order across status, kind and footer: registration
/// released, then confirmed removal, then unconfirmed.
/// </summary>
public static class NativeCompletionPresentation
{
    // Proof key extending the localized `installerNativePhaseCompleted`.
    // Completing registration cleanup is not full package removal; retained
    // ARP/release ownership belongs to the installer-hosted maintenance part.
    public const string RegistrationReleased =
        "installerNativeRegistrationReleased";

    /// <summary>
    /// Only Uninstall is a removal. Every other operation takes the ordinary completion path.
    /// </summary>
    public static bool IsRemoval(InstallSnapshot snapshot) =>
        snapshot.Operation == InstallOperation.Uninstall;

    // Rendering owns presentation of the native observation; callers should
    // not decide this completion result with unrelated UI booleans.
    // Keep the various completion proof rules while such a partial machine is
    // absent. A complete machine can remain while an unrepairable surface is
    // outside this platform's current authentication boundary; that must not
    // be shown as a confirmed full removal. Order fails closed for conflicting
    // future combinations.
    public static bool RemovalConfirmed(
        string deliveryType, NativeInstallationSnapshot current) =>
        current.ErrorCode.Length == 0 &&
        (deliveryType == "maintenance-only"
            ? !current.Maintenance.Installed
            : deliveryType == "full-native" &&
              !current.Client.Installed &&
              !current.DeviceService.Installed);

    /// <summary>
    /// Outside a completed removal, the snapshot's own key passes through. A registration-released
    /// completion keeps its key before any removal check, because releasing registration is not
    /// full removal.
    /// </summary>
    public static string StatusKey(
        InstallSnapshot snapshot, string deliveryType,
        NativeInstallationSnapshot current) =>
        snapshot.Phase != InstallPhase.Completed || !IsRemoval(snapshot)
            ? snapshot.MessageKey
            : snapshot.MessageKey == RegistrationReleased
                ? RegistrationReleased
                : RemovalConfirmed(deliveryType, current)
                    ? "installerNativeRemovalCompleted"
                    : "installerNativeRemovalUnconfirmed";

    /// <summary>
    /// An input error overrides every phase. A completed removal ranks registration release as
    /// partial success before checking the observed removal. Phases not listed fall to Running.
    /// </summary>
    public static StatusKind StateKind(
        InstallSnapshot snapshot, string deliveryType,
        NativeInstallationSnapshot current, bool inputError = false) => inputError
            ? StatusKind.Caution
            : snapshot.Phase switch
            {
                InstallPhase.Completed => IsRemoval(snapshot)
                    ? snapshot.MessageKey == RegistrationReleased
                        ? StatusKind.PartialSuccess
                        : RemovalConfirmed(deliveryType, current)
                            ? StatusKind.Success
                            : StatusKind.Unconfirmed
                    : StatusKind.Success,
                InstallPhase.Failed => StatusKind.Failure,
                InstallPhase.WaitingForExit or InstallPhase.Cancelled or
                InstallPhase.RestartRequired or InstallPhase.Unconfirmed =>
                    StatusKind.Caution,
                InstallPhase.Ready => StatusKind.None,
                _ => StatusKind.Running
            };

    // Footers are recovery guidance, not the single authoritative final
    // answer. Retained-maintenance uninstall has three authoritative answers
    // that the recovery-guidance keys cannot convey on their own.
    public static string? FooterKey(
        InstallSnapshot snapshot, string deliveryType,
        NativeInstallationSnapshot current) => snapshot.Phase switch
        {
            InstallPhase.Discovery => "installerNativeReviewLoadingHint",
            InstallPhase.Waiting or InstallPhase.ApplyingRepair or
            InstallPhase.CancelingRepair => "installerNativeApplyingHint",
            InstallPhase.Completed when IsRemoval(snapshot) =>
                snapshot.MessageKey == RegistrationReleased
                    ? "installerNativeRegistrationReleasedHint"
                    : RemovalConfirmed(deliveryType, current)
                        ? "installerNativeRemovalCompletedHint"
                        : "installerNativeRemovalUnconfirmedHint",
            _ => null
        };
}
