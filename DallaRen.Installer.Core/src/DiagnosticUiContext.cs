/*
 * Bundles process, page, native-step, error, operation and release fields into one immutable value
 * whose members all have defaults, so callers can supply only what they know.
 */
namespace DallaRen.Installer;

/// <summary>
/// String members default to empty and NativeExitCode to zero, while the nullable NativePercent
/// keeps "no percentage" apart from 0; as a record it compares by value and supports with-copies.
/// </summary>
public sealed record DiagnosticUiContext(
    string Process = "",
    string Page = "",
    string NativePhase = "",
    string NativeMessageKey = "",
    string NativeErrorCode = "",
    int NativeExitCode = 0,
    int? NativePercent = null,
    string NativeLogPath = "",
    string LastErrorCode = "",
    string LastErrorDetail = "",
    string OperationId = "",
    string OperationState = "",
    string CompositeState = "",
    string EnvironmentName = "",
    string InstallerVersion = "",
    string MaintenanceRevision = "",
    string BundleRevision = "",
    string DeliveryType = "",
    string ReleaseTier = "",
    string Channel = "",
    string UiLanguage = "");
