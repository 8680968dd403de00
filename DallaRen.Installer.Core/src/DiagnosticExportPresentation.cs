namespace DallaRen.Installer;

/// <summary>
/// The diagnostics failure sentence for each diagnostics failure code.
/// </summary>
public static class DiagnosticExportPresentation
{
    /// <summary>The localized user sentence for a code, or null when unknown.</summary>
    public static string? BodyKey(string code) => code switch
    {
        "DIAGNOSTICS_ACCESS_DENIED" => "installerDiagnosticsAccessDeniedBody",
        "DIAGNOSTICS_WRITE_FAILED" => "installerDiagnosticsWriteFailedBody",
        "DIAGNOSTICS_TIMEOUT" => "installerDiagnosticsTimeoutBody",
        "DIAGNOSTICS_REDACTION_VERIFY_FAILED" => "installerDiagnosticsRedactionBody",
        "DIAGNOSTICS_VALIDATION_FAILED" => "installerDiagnosticsValidationBody",
        _ => null,
    };

    /// <summary>
    /// The known diagnostics failure codes.
    /// </summary>
    public static readonly string[] Codes =
    [
        "DIAGNOSTICS_ACCESS_DENIED", "DIAGNOSTICS_WRITE_FAILED", "DIAGNOSTICS_TIMEOUT",
        "DIAGNOSTICS_EXPORT_FAILED", "DIAGNOSTICS_REDACTION_VERIFY_FAILED",
        "DIAGNOSTICS_VALIDATION_FAILED", "CANCELLED",
    ];
}
