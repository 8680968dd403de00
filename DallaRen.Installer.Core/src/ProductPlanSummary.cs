using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>A product (module) shown in the customer-facing catalog.</summary>
public sealed record ProductModule(
    string Id,
    string LabelKey,
    string DescriptionKey,
    string Version,
    string InstalledVersion,
    IReadOnlyList<string> DependsOn,
    bool Available,
    string UnavailableReason = "")
{
    // Modules the customer may add alongside this one; empty unless set.
    public IReadOnlyList<string> Recommended { get; init; } = Array.Empty<string>();
}

/// <summary>One manifest-reported action of the selected operation; payload
/// changes (Kind = payload, Id = payload name) carry their payload-local
/// versions instead of a module identity.</summary>
public sealed record ProductPlanChange(
    string Id,
    string FromVersion,
    string ToVersion,
    string Kind,
    IReadOnlyList<string> RequiredBy);

/// <summary>The side effects a removal deletes, keyed to the owning module.</summary>
public sealed record ModuleDataScope(
    string ModuleId,
    IReadOnlyList<string> Directories,
    IReadOnlyList<string> Databases);

/// <summary>
/// What a previewed operation will do, from the manifest-reported plan summary:
/// the exact operation and target, the module/payload actions and their
/// versions, the resources size/count from the components the summary reports,
/// whether a backup is required, whether a service restart is needed, what the
/// operation needs, and whether it would change nothing now.
/// </summary>
public sealed record ProductPlanSummary(
    string OperationId,
    JsonElement Target,
    IReadOnlyList<ProductPlanChange> Changes,
    long ResourcesBytes,
    int ResourceCount,
    bool RequiresBackup,
    bool ServiceInterruption,
    string Permission,
    bool NoChanges)
{
    // installer-removal-data-listing-contract: the whole-product removal
    // manifest names the modules with side effects and their data directories;
    // RemovalData carries each with ITS module label, RemovalDataPolicy the
    // manifest's removed/preserved policy.
    public string RemovalDataPolicy { get; init; } = "";
    /// <summary>
    /// Defaults to an empty list, not null, so a plan that sets no removal data reads as having
    /// none and callers can enumerate it without a null check. Nothing here keeps ModuleIds unique
    /// or ties them to entries in Changes, so a module may appear more than once. Each entry's
    /// Directories and Databases are separate lists that can differ in length.
    /// </summary>
    public IReadOnlyList<ModuleDataScope> RemovalData { get; init; } =
        Array.Empty<ModuleDataScope>();

    // installer-ai-operation-summary-contract: the whole-product summary names
    // the local AI runs a module removal cancels; null outside a module
    // removal plan (and as an older local host's default).
    public int? AiRuns { get; init; }
}
