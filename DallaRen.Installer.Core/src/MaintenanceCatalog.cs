/*
 * Declares immutable records describing maintenance modules, per-module diagnostics and backups,
 * where a backup selection holds its module entries beside a list of covered module identifiers.
 */
namespace DallaRen.Installer;

public sealed record MaintenanceModule(
    string Id,
    string LabelKey,
    string DescriptionKey,
    string[] IntegrationKeys);

public sealed record ModuleDiagnostic(
    string Id,
    string Version,
    string State,
    string Code,
    string Detail = "");

public sealed record BackupModule(
    string Id,
    string Version,
    string Schema,
    string ReleaseId,
    string InfrastructureReleaseId);

public sealed record BackupSelection(
    string Id,
    string CreatedAt,
    string EnvironmentId,
    string Fingerprint,
    IReadOnlyList<string> CoveredModules,
    IReadOnlyList<BackupModule> Modules);
