/*
 * Builds crash summaries from Windows event records. It takes "Application Error" event 1000
 * entries that carry at least 13 data fields and removes duplicates by report id. It then groups
 * the entries by application, version, module, exception code, offset and path, and emits one JSON
 * object per group, most recent group first.
 */
namespace DallaRen.Installer;

using static DallaRen.Installer.DiagnosticSources;

/// <summary>Derives crash summaries from one bounded Application log window.</summary>
public static class DiagnosticCrashes
{
    public static System.Text.Json.Nodes.JsonArray Summarize(IEnumerable<WindowsEvent> events)
    {
        // Materialized once because the full list is scanned again for every group when counting
        // Windows Error Reporting events.
        var source = events.ToArray();
        var crashes = new System.Text.Json.Nodes.JsonArray();
        // Entries whose Data[12] parses as a GUID collapse to one per report id, whichever comes
        // first. Entries without a GUID key on their own record id, so this step never merges them
        // with anything.
        foreach (var group in source.Where(e => e.Provider == "Application Error" && e.EventId == 1000 && e.Data.Count >= 13)
            .GroupBy(e => Guid.TryParse(e.Data[12], out var id) ? id.ToString("D") : $"record-{e.RecordId}")
            .Select(g => g.First())
            .GroupBy(e => (e.Data[0], e.Data[1], e.Data[3], e.Data[6], e.Data[7], e.Data[10]))
            .OrderByDescending(g => g.Max(e => e.At)))
        {
            // A case-insensitive set of the group's report ids. The werReports count adds up every
            // Windows Error Reporting event whose data contains any of these ids.
            var reports = group.Select(e => e.Data[12]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            crashes.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["application"] = group.Key.Item1,
                ["version"] = group.Key.Item2,
                ["module"] = group.Key.Item3,
                ["exceptionCode"] = group.Key.Item4,
                ["offset"] = group.Key.Item5,
                ["path"] = group.Key.Item6,
                ["count"] = group.Count(),
                ["firstAt"] = group.Min(e => e.At)?.ToString("o"),
                ["lastAt"] = group.Max(e => e.At)?.ToString("o"),
                ["werReports"] = source.Count(e => e.Provider == "Windows Error Reporting" && e.Data.Any(reports.Contains)),
                ["source"] = "system/events-application.jsonl"
            });
        }
        return crashes;
    }
}
