/*
 * Declares three enums for stale-input handling: which input changed after it was read, the site
 * where that was detected, and why a reviewed plan was invalidated.
 */
namespace DallaRen.Installer;

/// <summary>Which input changed after it was read.</summary>
public enum StaleInputChange
{
    /// <summary>
    /// Members 0 to 6 are distinct; the two aliases below reuse these values.
    /// </summary>
    Draft = 0,
    Target = 1,
    Selection = 2,
    Directory = 3,
    Closed = 4,
    Inspection = 5,
    Operation = 6,
    /// <summary>
    /// WindowClosing equals Closed (4) and ConnectionBoundary equals Target (1), so a stored or
    /// compared value cannot tell these pairs apart.
    /// </summary>
    WindowClosing = Closed,
    ConnectionBoundary = Target,
}

/// <summary>Where a stale input was detected.</summary>
public enum StaleInputSite
{
    /// <summary>
    /// Sites run 0 to 19 without gaps, and Observation below shares Diagnose's value 0.
    /// </summary>
    Diagnose = 0,
    InspectRelease = 1,
    Inspect = 2,
    PrepareTools = 3,
    PlanTargetInspection = 4,
    PlanSelection = 5,
    PlanResult = 6,
    PlanDescription = 7,
    PlanNativeObservation = 8,
    ApplyReview = 9,
    ApplyAdministrator = 10,
    ApplyNative = 11,
    ClaimPlan = 12,
    DistributionDirectory = 13,
    CompositeBeforePrepare = 14,
    CompositeAfterPrepare = 15,
    CompositeAfterVerify = 16,
    ResolveInstallation = 17,
    PrepareComposite = 18,
    PreparedRelease = 19,
    // The service reads (diagnose, start) share Diagnose's site.
    Observation = Diagnose,
}

/// <summary>Why a reviewed plan was invalidated.</summary>
public enum InvalidationReason
{
    /// <summary>
    /// Reasons run 0 to 28 without gaps or aliases; ModuleSelection, NativeProfile and
    /// ManagedProduct come after Other, so Other is not the highest value.
    /// </summary>
    TargetField = 0,
    Transport = 1,
    Platform = 2,
    Port = 3,
    Secrets = 4,
    Credentials = 5,
    ReleaseDirectory = 6,
    BaseDirectory = 7,
    RuntimeDirectory = 8,
    Configuration = 9,
    Recovery = 10,
    Action = 11,
    Modules = 12,
    Preferences = 13,
    Restore = 14,
    Backup = 15,
    Channel = 16,
    Version = 17,
    Source = 18,
    PlanStart = 19,
    ApplyConsume = 20,
    NoChanges = 21,
    Tier = 22,
    Selection = 23,
    Reset = 24,
    Other = 25,
    ModuleSelection = 26,
    NativeProfile = 27,
    ManagedProduct = 28,
}
