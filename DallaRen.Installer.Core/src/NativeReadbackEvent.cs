namespace DallaRen.Installer;

/// <summary>
/// The per-component readback. Client, DeviceService and Maintenance are reported
/// independently — "installed" on one is never an implication about the other two.
/// </summary>
public sealed record NativeReadbackEvent(
    DiagnosticComponent Client,
    DiagnosticComponent DeviceService,
    DiagnosticComponent Maintenance,
    bool? MatchesReceipt,
    DiagnosticCode Code
) : DiagnosticEvent {
    public override string Kind => "native.readback";

    /// <summary>
    /// An explicit code replaces the snapshot's ErrorCode, which is used only when code is null.
    /// MatchesReceipt passes through unchanged, so null stays distinct from false.
    /// </summary>
    public static NativeReadbackEvent Of(NativeInstallationSnapshot actual, bool? matchesReceipt, string? code = null)
        => new(
            DiagnosticComponent.From(actual.Client),
            DiagnosticComponent.From(actual.DeviceService),
            DiagnosticComponent.From(actual.Maintenance),
            matchesReceipt,
            (DiagnosticCode)(code ?? actual.ErrorCode));
}
