using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;

namespace DallaRen.Installer.Tests;

/// <summary>The title bar's diagnostics export, through DiagnosticBundle over a temporary tree of roots.</summary>
[Collection("DiagnosticJournal")]
public class DiagnosticsExportTests
{
    const string Secret = "pw-7f3Kq9ZxLm";

    static DiagnosticRoots Roots()
    {
        var root = Directory.CreateTempSubdirectory("diagnostics").FullName;
        return new(Path.Combine(root, "local"), Path.Combine(root, "temp"), Path.Combine(root, "data"));
    }

    static void Request(DiagnosticRoots roots, string file, string requestId, string scope) =>
        CoordinatorDiagnostics.Append(Path.Combine(roots.Diagnostics, file), new(requestId, "PlanEnvironment", "failed", 40,
            new Dictionary<string, long>(), new Dictionary<string, CoordinatorStageDiagnostic>())
        { At = MaintenanceController.DiagnosticTime(DateTimeOffset.Now), ErrorCode = "AUTH_FAILED", Scope = scope });

    static Dictionary<string, string> Entries(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        return archive.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
    }

    static Task<DiagnosticExportResult> Export(string directory, DiagnosticRoots roots, DiagnosticExportLimits? limits = null) =>
        new DiagnosticBundle().ExportAsync(new(directory, new DiagnosticUiContext(Process: "maintenance"), [Secret], roots,
            Limits: limits, CurrentJournal: DiagnosticJournal.OwnedPaths), default);

    [Fact]
    public async Task AnExportHoldsTheSessionAndNoSecret()
    {
        var roots = Roots();
        var output = Path.Combine(roots.LocalAppData, "out");
        try
        {
            DiagnosticJournal.Reset();
            DiagnosticJournal.Start("maintenance", roots.Journal);
            var attempt = new NativeWorkflowStamp(Guid.NewGuid(), 1, Guid.NewGuid()).ProgressId;
            DiagnosticJournal.Write(NativeExitEvent.Of(attempt, NativeLaunchKind.ExecuteNative, 1603, 1200, "/tmp/x.log"), attempt);
            Request(roots, "requests-1.jsonl", "r-1", "token " + Secret);
            var journal = "journal/" + Path.GetFileName(DiagnosticJournal.OwnedPaths.Single());

            var result = await Export(output, roots);
            Assert.True(result.Succeeded, result.Code);
            Assert.Equal(result.Path, Directory.GetFiles(output).Single());
            var entries = Entries(result.Path!);
            var summary = JsonNode.Parse(entries["summary.json"])!;
            Assert.Contains(journal, summary["files"]!.AsArray().Select(f => (string)f!));
            Assert.Contains("coordinator/requests-1.jsonl", summary["files"]!.AsArray().Select(f => (string)f!));
            Assert.Contains(summary["nativeAttempts"]!.AsArray(), a => (string)a!["attemptId"]! == attempt && (int)a["exitCode"]! == 1603);
            Assert.Contains(summary["recentErrors"]!.AsArray(), e => (string)e!["method"]! == "PlanEnvironment" && (string)e["code"]! == "AUTH_FAILED");
            // The secret reached the request log on disk, and no entry of the archive carries it.
            Assert.Contains(Secret, File.ReadAllText(Path.Combine(roots.Diagnostics, "requests-1.jsonl")));
            Assert.DoesNotContain(entries.Values, text => text.Contains(Secret));
            Assert.True(result.Redactions["session-secret"] >= 1);
        }
        finally { DiagnosticJournal.Reset(); }
    }

    [Fact]
    public async Task AnExportPastItsLimitsKeepsTheNewestAndSaysItIsPartial()
    {
        var roots = Roots();
        var lines = Enumerable.Range(1, 100).Select(i => $"line-{i:D3}-").ToArray();
        foreach (var (file, id) in new[] { ("requests-1.jsonl", "older"), ("requests-2.jsonl", "newer") })
            foreach (var line in lines) Request(roots, file, id, line);
        Assert.True(await CoordinatorDiagnostics.FlushAsync(TimeSpan.FromSeconds(10)));
        File.SetLastWriteTimeUtc(Path.Combine(roots.Diagnostics, "requests-1.jsonl"), DateTime.UtcNow.AddMinutes(-5));

        // One file's worth of input: the newest log is cut to its newest whole lines, the older one is left out.
        var result = await Export(Path.Combine(roots.LocalAppData, "out"), roots,
            DiagnosticExportLimits.Default with { FileReadBytes = 4096, InputBytes = 4096 });
        Assert.True(result.Succeeded, result.Code);
        Assert.True(result.Partial);
        var kept = Entries(result.Path!)["coordinator/requests-2.jsonl"];
        Assert.True(kept.Length <= 4096);
        Assert.Contains("line-100-", kept);
        Assert.DoesNotContain("line-001-", kept);
        Assert.StartsWith("{", kept);
        Assert.Contains(result.Skipped, s => s == new DiagnosticSkip("coordinator/requests-1.jsonl", "CAP_EXCEEDED"));
    }

    [Fact]
    public async Task AnExportToAFolderThatCannotBeWrittenReportsItsFailure()
    {
        var roots = Roots();
        // Tests run as root here, so the folder is made unwritable by putting a file where its parent should be.
        var blocker = Path.Combine(roots.LocalAppData, "blocker");
        Directory.CreateDirectory(roots.LocalAppData);
        File.WriteAllText(blocker, "");

        var result = await Export(Path.Combine(blocker, "out"), roots);
        Assert.Equal((false, "DIAGNOSTICS_WRITE_FAILED", null), (result.Succeeded, result.Code, result.Path));
        // The staged archive is removed, so no half-written zip is left behind.
        Assert.Empty(Directory.GetFiles(roots.Staging));
        Assert.Equal("DIAGNOSTICS_VALIDATION_FAILED", (await Export("relative/out", roots)).Code);
    }
}
