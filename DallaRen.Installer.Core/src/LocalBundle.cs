namespace DallaRen.Installer;

/// <summary>What a locally delivered bundle allows the UI to change.</summary>
public static class LocalBundle
{
    /// <summary>
    /// Module commands need the packages on disk: only a local bundle of a native delivery type
    /// carries them; online deliveries fetch them in their own flow.
    /// </summary>
    public static bool UiRolloutCommandsEligible(DiskIdentityKind kind, string deliveryType) =>
        kind == DiskIdentityKind.Local && deliveryType is "full-native" or "maintenance-only";
}
