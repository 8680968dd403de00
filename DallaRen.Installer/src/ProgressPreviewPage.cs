/*
 * Builds a preview panel that holds one progress display per named scenario, each driven only
 * through the display's Update and SeedPreview calls. Create walks Scenarios in yield order, lets
 * each scenario's action set up a fresh ProgressDisplay, and stacks the displays below a hint
 * text. Scenarios either set a status alone, or set a busy status first and then seed sample
 * sequences from MultiPhase, Concurrent, Confirming or inline projections. Terminal states are
 * applied by a second Update after seeding. The shared byte totals and fixed instants keep numbers
 * and recorded spans consistent across scenarios.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

/// <summary>Preview states for progress displays, seeded with sample progress.</summary>
internal static class ProgressPreviewPage
{
    /// <summary>
    /// Byte totals shared by the samples. The acquire phase copies Acquired; reconstruct and
    /// validate count against Restored.
    /// </summary>
    private const long Acquired = 7_145_373_867L;
    private const long Restored = 11_075_292_177L;
    /// <summary>
    /// Scenarios is enumerated lazily, so each action runs just before its display is appended, and
    /// the displays appear in the iterator's order after the hint.
    /// </summary>
    public static StackPanel Create(PreviewContext preview, System.Func<string, string> text)
    {
        StackPanel panel = new() { Spacing = 24 };
        panel.Children.Add(InstallerTheme.Text(text("installerPreviewPreparationHint"), true));
        foreach ((string Name, System.Action<ProgressDisplay, PreviewContext> Show) entry in Scenarios())
        {
            // Tag carries the scenario name so each display can be matched to its entry.
            ProgressDisplay display = new(text, false) { Tag = entry.Name };
            entry.Show(display, preview);
            panel.Children.Add(display);
        }
        return panel;
    }
    /// <summary>
    /// Yields 19 entries, each with a distinct name, and the order here is the order they appear on
    /// the panel.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<(string Name, System.Action<ProgressDisplay, PreviewContext> Show)> Scenarios()
    {
        // Seeds all nine MultiPhase samples, so this display ends at 402000 ms with 62 of 104
        // items done and Overall at 6820.
        yield return ("multi-phase", static (display, preview) =>
        {
            display.Update("preview-composite", "installerCoordinatorWorking", true);
            display.SeedPreview(preview, MultiPhase("preview-composite"));
        });
        yield return ("concurrent", static (display, preview) =>
        {
            display.Update("preview-concurrent", "installerCoordinatorWorking", true);
            display.SeedPreview(preview, Concurrent("preview-concurrent"));
        });
        yield return ("confirming", static (display, preview) =>
        {
            display.Update("preview-confirming", "installerCoordinatorWorking", true);
            display.SeedPreview(preview, Confirming("preview-confirming"));
        });
        yield return ("cancelled", static (display, preview) =>
        {
            display.Update("preview-cancelled", "installerCoordinatorWorking", true);
            // Cut after the seventh sample, so the stop lands mid-reconstruct at 400000 ms, with
            // 61 of 104 items done and Overall at 6700.
            display.SeedPreview(preview, MultiPhase("preview-cancelled").Take(7));
            // Applied after the seed so the terminal state lands on a display that already holds
            // progress.
            display.Update("preview-cancelled", "installerCancelled", false, failed: true);
        });
        yield return ("failed", static (display, preview) =>
        {
            display.Update("preview-failed", "installerCoordinatorWorking", true);
            // Cut after the fifth sample, just as the copy phase reaches 547 of 547 items and
            // Acquired of Acquired bytes.
            display.SeedPreview(preview, MultiPhase("preview-failed").Take(5));
            display.Update("preview-failed", "installerFailed", false, failed: true);
        });
        // Two different ids go to one display: a child id completed at 100, then a parent id with
        // the paused title and failed set. No samples are seeded.
        yield return ("rebound-failed", static (display, _) =>
        {
            display.Update("preview-child", "installerCompleted", false, 100);
            display.Update("preview-parent", "installerTaskPausedTitle", false, failed: true);
        });
        foreach (string stage in new[] { "copy", "verify", "upload", "export" })
        {
            // Not static because it captures the loop's stage; each iteration yields its own
            // closure.
            yield return ($"item-{stage}", (display, preview) =>
            {
                display.Update("preview-" + stage, stage, true);
                // For i from 0 to 4 this gives sequences 1 to 5 at 1000 ms steps, with done rising
                // in 16 MiB steps. The last sample is 64 MiB of 160 MiB (40%), except export,
                // whose total is null.
                display.SeedPreview(preview, Enumerable.Range(0, 5).Select(i => new ProgressSample(
                    "preview-" + stage,
                    stage,
                    "preview-attempt",
                    i + 1,
                    i * 1000L,
                    i * 16L * 1024 * 1024,
                    stage == "export" ? null : 160L * 1024 * 1024,
                    "bytes",
                    "running",
                    Scope: "item")));
            });
        }
        // A fixed value of 58 with no seeded samples.
        yield return ("opaque", static (display, _) =>
            display.Update("preview-msi", "installerSetupInstalling", true, 58));
        // Busy with a value of 100, unlike recorded-complete, which passes 100 with busy false.
        yield return ("native-busy-100", static (display, _) =>
            display.Update("preview-native", "installerInstalling", true, 100));
        yield return ("native-failed-after-100", static (display, _) =>
        {
            display.Update("preview-native-failed", "installerInstalling", true, 100);
            // Fails at the same 100 value reached while busy.
            display.Update("preview-native-failed", "installerFailed", false, 100, failed: true);
        });
        yield return ("paused", static (display, _) =>
            display.Update("preview-paused", "installerTaskPausedTitle", false));
        // Only fixed createdAt and endedAt instants are passed, with no value, so this failed stop
        // carries a span but no progress number.
        yield return ("recorded-stop", static (display, preview) =>
            display.Update("preview-recorded-stop", "installerFailed", false, createdAt: RecordedStart, failed: true, endedAt: RecordedEnd));
        yield return ("recorded-complete", static (display, _) =>
            display.Update("preview-recorded-complete", "installerCompleted", false, 100, createdAt: RecordedStart, endedAt: RecordedEnd));
        yield return ("tool-update-download", static (display, preview) =>
        {
            display.Update(
                "preview-tool-update",
                "installerToolUpdatePreparing",
                true);
            // A single phase-scoped sample at 4000 ms with processed equal to done: 67,108,864 of
            // 150,079,024 bytes, about 44.7%.
            display.SeedPreview(preview, [new ProgressSample(
                "preview-tool-update",
                "prepare-tool",
                "preview-operation",
                1,
                4000,
                67_108_864L,
                150_079_024L,
                "bytes",
                "running",
                "maintenance-update",
                Scope: "phase")
            { Processed = 67_108_864L }]);
        });
        yield return ("tool-update-handoff", static (display, _) =>
            display.Update(
                "preview-tool-handoff",
                "installerToolUpdateHandoff",
                true));
        yield return ("tool-update-handed-over", static (display, _) =>
            display.Update(
                "preview-tool-handed-over",
                "installerToolUpdateHandedOver",
                true));
    }

    /// <summary>
    /// Fills the positional record with the fixed attempt "preview-operation", unit "bytes" and
    /// scope "operation". PhaseCount is 5 only when a positive index is given, so samples with
    /// index 0 report no phase count.
    /// </summary>
    private static ProgressSample Operation(
        string id, long sequence, long ms, string phase, string stage,
        long done, long? total, int? overall, long processed,
        int index = 0, long items = 0, long itemsTotal = 0, int active = 0,
        string state = "running")
        => new(id, stage, "preview-operation", sequence, ms, done, total, "bytes", state, phase, Scope: "operation") {
            Processed = processed,
            Overall = overall,
            PhaseIndex = index,
            PhaseCount = index > 0 ? 5 : 0,
            ItemsDone = items,
            ItemsTotal = itemsTotal,
            Active = active
        };

    /// <summary>
    /// The first three samples carry no Overall and no phase index. From the fourth on, the index
    /// is 3 for acquire and 4 for reconstruct, and Overall climbs 500, 3100, 3150, 6700, then 60
    /// per second. In reconstruct, done and processed differ: at 400000 ms done is 5 GiB while
    /// processed is 5,300,000,000. Each later second adds 53,687,296 to done.
    /// </summary>
    internal static IReadOnlyList<ProgressSample> MultiPhase(string id) =>
    [
        Operation(id, 1, 0, "metadata", "metadata", 0, null, null, 0),
        Operation(id, 2, 300, "offline-source", "verify", 0, Acquired, null, 0, active: 1),
        Operation(id, 3, 2600, "offline-source", "verify", 3_500_000_000L, Acquired, null, 3_500_000_000L, items: 270, itemsTotal: 551, active: 4),
        Operation(id, 4, 5000, "acquire", "copy", 0, Acquired, 500, 0, 3, 0, 551),
        Operation(id, 5, 22000, "acquire", "copy", Acquired, Acquired, 3100, Acquired, 3, 547, 547),
        Operation(id, 6, 23000, "reconstruct", "reconstruct", 0L, Restored, 3150, 0L, 4, 0, 104),
        Operation(id, 7, 400000, "reconstruct", "reconstruct", 5L * 1024 * 1024 * 1024, Restored, 6700, 5_300_000_000L, 4, 61, 104, 4),
        Operation(id, 8, 401000, "reconstruct", "reconstruct", 5_422_396_416L, Restored, 6760, 5_353_690_000L, 4, 61, 104, 4),
        Operation(id, 9, 402000, "reconstruct", "reconstruct", 5_476_083_712L, Restored, 6820, 5_407_377_000L, 4, 62, 104, 4)
    ];
    /// <summary>
    /// Four phase-scoped samples at 1000 ms steps with 16 active throughout. The last one has
    /// 4,800,000,000 of 6,871,947,674 bytes (about 69.8%) and 360 of 551 items.
    /// </summary>
    internal static IReadOnlyList<ProgressSample> Concurrent(string id) => Enumerable.Range(0, 4).Select(i =>
        new ProgressSample(id, "verify", "preview-phase", i + 1, i * 1000L, i * 1_600_000_000L, 6_871_947_674L, "bytes", "running", "offline-objects", Scope: "phase")
        { Processed = i * 1_600_000_000L, ItemsDone = i * 120, ItemsTotal = 551, Active = 16 }).ToArray();
    /// <summary>
    /// Validate at phase index 5 with Overall 9950, 9980 and then 10000. Only the last sample is
    /// "completed", with Active 0, 104 of 104 items and done equal to Restored.
    /// </summary>
    internal static IReadOnlyList<ProgressSample> Confirming(string id) =>
    [
        Operation(id, 1, 740_000, "validate", "verify", 8_000_000_000L, Restored, 9950, 8_000_000_000L, 5, 80, 104),
        Operation(id, 2, 741_000, "validate", "verify", 9_600_000_000L, Restored, 9980, 9_600_000_000L, 5, 96, 104),
        Operation(id, 3, 742_000, "validate", "verify", Restored, Restored, 10000, Restored, 5, 104, 104, 0, "completed")
    ];
    /// <summary>
    /// Fixed instants with a +8 hour offset. Both recorded scenarios therefore show the same
    /// three-minute span on any machine.
    /// </summary>
    internal static readonly System.DateTimeOffset RecordedStart =
        new(2026, 9, 16, 9, 25, 0, System.TimeSpan.FromHours(8));
    /// <summary>
    /// Static initializers run in textual order, so RecordedStart is set before this line reads it.
    /// Placed above it, this would add three minutes to a default value.
    /// </summary>
    internal static readonly System.DateTimeOffset RecordedEnd =
        RecordedStart.AddMinutes(3);
}
