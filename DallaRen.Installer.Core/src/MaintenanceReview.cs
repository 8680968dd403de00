namespace DallaRen.Installer;

/// <summary>
/// The draft revision an apply was reviewed at. Applying consumes the plan once, so exactly that
/// one invalidation may follow before the plan is sent.
/// </summary>
public sealed record MaintenanceReview(MaintenanceDraft Draft, int Revision)
{
    public void EnsureCurrent()
    {
        if (Draft.Revision != Revision + 1)
            throw StaleInput.Changed(StaleInputSite.ApplyReview, [StaleInputChange.Draft], "Apply");
    }
}
