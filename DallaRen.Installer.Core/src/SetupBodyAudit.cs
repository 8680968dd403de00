namespace DallaRen.Installer;

/// The fixed setup page measured once the window has completed layout. It is plain
/// geometry, so the policy stays pure and testable on a platform without a window system.
public readonly record struct SetupBodyRow(string Name, double Top, double Bottom);

/// Proves every section and button on the setup page renders complete (SETUP-75 /
/// SETUP-76). Its rows are measured against the visible window.
public static class SetupBodyAudit
{
    /// Antialiasing bleed tolerated before a row counts as clipped (SETUP-76).
    public const double LineSlack = 3;

    public const string PartialRow = "BODY_PARTIAL_ROW";
    public const string HiddenRow = "BODY_HIDDEN_ROW";

    /// Returns the description of every problem, empty when the page is whole. A row is
    /// hidden when it starts at or below the visible body, and partially visible when
    /// it runs past it.
    public static IReadOnlyList<(string Kind, SetupBodyRow Row)> Issues(
        IEnumerable<SetupBodyRow> rows, double cut)
    {
        var problems = new List<(string, SetupBodyRow)>();
        foreach (var row in rows)
        {
            // Rows with no height, where the bottom is at or above the top, are never reported.
            if (row.Bottom <= row.Top) continue;
            // With a cut of 600 and the slack of 3, a row whose top is 597 or lower down counts as
            // hidden, not partial.
            if (row.Top >= cut - LineSlack)
            {
                problems.Add((HiddenRow, row));
                continue;
            }
            // With a cut of 600, a bottom at 603 still passes and 603.5 is partial.
            if (row.Bottom > cut + LineSlack) problems.Add((PartialRow, row));
        }
        return problems;
    }
}
