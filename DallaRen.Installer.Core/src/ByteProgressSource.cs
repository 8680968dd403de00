using System.Diagnostics;

namespace DallaRen.Installer;

/// One artifact transfer as a <c>bytes</c> progress series.
///
/// A change of stage or artifact, or a smaller <c>completed</c>, starts a new
/// attempt with a fresh <c>attemptId</c> and sequence.
///
/// One per transfer. The worker thread calls it; the sequence is the target's
/// total order.
public sealed class ByteProgressSource {
    private readonly Stopwatch watch = new();

    private string key = "";
    private string attempt = "";
    private long sequence;
    /// <summary>
    /// -1 marks that nothing has been sent in this attempt, so the attempt's first sample always
    /// goes out.
    /// </summary>
    private long last = -1;
    /// <summary>
    /// Holds the count of the last sent sample, not the last observed one.
    /// </summary>
    private long done;

    /// A sample of one transfer, or <c>null</c> when it is not worth sending:
    /// less than 250 ms after the last one, unless it is the transfer's final
    /// sample and that moved the count. The clock belongs to the attempt, so
    /// its first sample opens at zero.
    public ProgressSample? Observe(
        string operation,
        string stage,
        string artifact,
        long completed,
        long total) {
        // The NUL separator keeps stage "ab" with artifact "c" apart from stage "a" with artifact
        // "bc".
        var artifactKey = stage + "\0" + artifact;
        // A count below the last sent one means the transfer started over. It gets a new attempt
        // rather than a series whose count goes backwards.
        if (artifactKey != key || completed < done) {
            key = artifactKey;
            attempt = Guid.NewGuid().ToString("N");
            sequence = 0;
            last = -1;
            watch.Restart();
        }

        var now = watch.ElapsedMilliseconds;
        if (last >= 0 && now - last < 250) {
            // Inside the window, only a final sample with a known total and a changed count is let
            // through.
            if (total <= 0 || completed != total || completed == done) {
                return null;
            }
        }
        // This is updated only when a sample is sent, so the 250 ms window runs from the last sent
        // sample.
        last = now;
        done = completed;
        // A negative count is sent as 0, and a total of zero or below is sent as unknown.
        return new ProgressSample(
            operation,
            stage,
            attempt,
            ++sequence,
            now,
            Math.Max(0, completed),
            total <= 0 ? null : total,
            "bytes",
            "running",
            artifact,
            null,
            "item");
    }
}
