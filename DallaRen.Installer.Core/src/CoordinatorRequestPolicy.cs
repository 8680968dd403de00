namespace DallaRen.Installer;

/// <summary>
/// The preparation/durable route is decided by the method name, never by
/// parsing a request id. A command not listed here isn't preparation.
/// </summary>
public static class CoordinatorRequestPolicy
{
    /// <summary>
    /// Names match exactly and case-sensitively. An unlisted or differently cased method is neither
    /// preparation here nor durable below.
    /// </summary>
    public static bool IsPreparation(string method) => method is
        "PreviewResourcePackage" or
        "InspectResourcePackage" or
        "ResolveNativeServicing" or
        "PrepareNativeServicing" or
        "DownloadResourcePackage" or
        "ExportResourcePackage" or
        "ImportResourcePackage" or
        "PrepareResolvedResources" or
        "PrepareMaintenanceUpdate" or
        "PrepareComposite" or
        "FetchChannel" or
        "ResolveInstallation" or
        "InspectRelease";

    /// <summary>
    /// Several durable names start with Prepare, such as PrepareTools, so a name prefix never
    /// decides the route.
    /// </summary>
    public static bool IsDurable(string method) => method is
        "Apply" or "ApplyClaim" or "Resume" or "Cancel" or
        "CancelPreparation" or "AbandonUpgrade" or
        "StartAIBinding" or "Activate" or "AuthorizeMaintenance" or
        "StartRuntimeRecovery" or "CreateFirstAdministrator" or
        "AuthorizeAIBinding" or "StartRuntimeBackup" or
        "CancelAIBinding" or "PrepareTools" or "PrepareRuntimeUninstallTools" or
        "RemovePreparedRuntime" or "StartRuntimeUninstall" or
        "ResumeRuntimeBackup" or "DiscardRuntimeOperation";
}
