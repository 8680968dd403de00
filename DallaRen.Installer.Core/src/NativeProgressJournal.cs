using System.Diagnostics;

namespace DallaRen.Installer;

/// <summary>
/// Journals a native attempt's phase changes and its child's progress messages. While a child
/// reports, its last message is repeated as a heartbeat, so a stalled child shows in the journal
/// as a run of unchanged heartbeats rather than as silence.
/// </summary>
public sealed class NativeProgressJournal : IDisposable
{
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);

    private readonly object gate = new();
    private readonly Timer heartbeat;
    private (string Id, InstallPhase Phase, string MessageKey, string? ErrorCode, int ExitCode)? phase;
    private Guid attempt;
    private readonly Stopwatch sinceAttempt = new();
    private (string Id, SetupProgressMessage Message)? last;
    private readonly Stopwatch unchanged = new();

    public NativeProgressJournal() => heartbeat = new Timer(_ => Beat());

    /// <summary>Snapshots that repeat the phase, key and outcome add no line.</summary>
    public void Phase(InstallSnapshot snapshot)
    {
        var id = snapshot.Workflow.ProgressId;
        NativePhaseEvent value;
        lock (gate)
        {
            var current = (id, snapshot.Phase, snapshot.MessageKey, snapshot.ErrorCode, snapshot.ExitCode);
            if (phase == current) return;
            phase = current;
            if (snapshot.Workflow.AttemptId != attempt)
            {
                attempt = snapshot.Workflow.AttemptId;
                sinceAttempt.Restart();
            }
            // A terminal phase or another attempt ends the heartbeat of the previous child.
            if (NativeWorkflowSession.IsTerminal(snapshot.Phase) || last?.Id != id) StopHeartbeat();
            value = new NativePhaseEvent(id, DiagnosticWord.FromIdentifier(snapshot.Operation.ToString()),
                DiagnosticWord.FromIdentifier(snapshot.Phase.ToString()), snapshot.MessageKey, snapshot.ErrorCode ?? "",
                snapshot.ExitCode, attempt == Guid.Empty ? null : sinceAttempt.ElapsedMilliseconds);
        }
        DiagnosticJournal.Write(value, id);
    }

    public void Progress(string progressId, SetupProgressMessage message)
    {
        long unchangedMs;
        lock (gate)
        {
            if (last is not { } previous || previous.Id != progressId || previous.Message.Stage != message.Stage ||
                previous.Message.Percent != message.Percent)
                unchanged.Restart();
            last = (progressId, message);
            unchangedMs = unchanged.ElapsedMilliseconds;
            heartbeat.Change(HeartbeatInterval, HeartbeatInterval);
        }
        Write(progressId, message, unchangedMs, false);
    }

    /// <summary>Called once the child has exited: nothing more will report.</summary>
    public void Stop()
    {
        lock (gate) StopHeartbeat();
    }

    public void Dispose()
    {
        Stop();
        heartbeat.Dispose();
    }

    private void StopHeartbeat()
    {
        last = null;
        heartbeat.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private void Beat()
    {
        (string Id, SetupProgressMessage Message) current;
        long unchangedMs;
        lock (gate)
        {
            if (last is not { } value) return;
            current = value;
            unchangedMs = unchanged.ElapsedMilliseconds;
        }
        Write(current.Id, current.Message, unchangedMs, true);
    }

    private static void Write(string id, SetupProgressMessage message, long unchangedMs, bool heartbeat) =>
        DiagnosticJournal.Write(new NativeProgressEvent(id, message.Stage, message.Percent, unchangedMs, heartbeat), id);
}
