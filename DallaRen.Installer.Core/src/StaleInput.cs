/*
 * Builds the PLAN_INPUT_CHANGED error for inputs that changed since review. ChangedList tests each
 * stamp with the caller's equality, Of keeps the flagged changes in order, and Changed journals
 * the list before returning the exception.
 */
namespace DallaRen.Installer;

public static class StaleInput
{
    public static CoordinatorException Changed(
        StaleInputSite site,
        IEnumerable<StaleInputChange> changed,
        string? method = null,
        long? elapsedMs = null)
    {
        // Distinct drops repeated changes while keeping first-seen order; Changed returns the
        // exception rather than throwing it, leaving that to the caller.
        DiagnosticJournal.Write(new UiStaleInputEvent(
            site,
            changed.Distinct().ToArray(),
            elapsedMs,
            (DiagnosticWord)method));
        return new("PLAN_INPUT_CHANGED");
    }

    public static StaleInputChange[] Of(
        params (bool Changed, StaleInputChange Change)[] checks) =>
        [.. checks.Where(check => check.Changed).Select(check => check.Change)];

    /// <summary>
    /// Names each stamped input whose current value no longer equals the reviewed one, in stamp
    /// order.
    /// </summary>
    public static StaleInputChange[] ChangedList(
        IEnumerable<(StaleInputChange Change, object? Reviewed, object? Current)> stamps,
        Func<object?, object?, bool> equals) =>
        Of([.. stamps.Select(stamp => (!equals(stamp.Reviewed, stamp.Current), stamp.Change))]);
}
