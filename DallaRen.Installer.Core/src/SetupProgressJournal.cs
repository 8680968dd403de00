using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>
/// The file of setup's progress and child failures. The release helper is given its path, so what a
/// failed installer left behind is still there for the next run to report.
/// </summary>
public sealed class SetupProgressJournal
{
    private readonly object gate = new();

    public string Path { get; }

    public SetupProgressJournal(string? path = null) =>
        Path = path ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DallaRen", "Maintenance", "distribution", "setup-progress.jsonl");

    public void Progress(string progressId, SetupProgressMessage message) =>
        Append(new { type = "progress", progressId, message.Stage, message.Percent, message.Sequence });

    /// <summary>Success and the two restart codes are not failures and add nothing.</summary>
    public void ReportFailure(Go.Plan plan, int exitCode)
    {
        if (exitCode is 0 or 1641 or 3010) return;
        Append(new { type = "failure", plan.Version, kind = plan.Execution.Kind, exitCode });
    }

    private void Append(object entry)
    {
        var line = JsonSerializer.Serialize(entry, Go.Json) + "\n";
        lock (gate)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.AppendAllText(Path, line);
        }
    }
}
