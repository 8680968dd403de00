namespace DallaRen.Installer;

/// <summary>
/// Where a failure no page names lands: one the coordinator reported is its failure; one raised
/// on this side of the boundary leaves the operation incomplete.
/// </summary>
public static class DeploymentBackendBoundary
{
    /// <summary>The caller hands its failure over by reference; it is only read here.</summary>
    public static string FailureTitle(ref CoordinatorException error) =>
        CoordinatorFailurePresentation.FallbackTitle(error.Remote);
}
