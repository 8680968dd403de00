/*
 * Writes diagnostic lines to size-bounded JSONL part files through a bounded queue that one
 * background task drains. TryWrite and FlushAsync only enqueue, and WriteLoop appends each batch,
 * flushes it, and then releases that batch's flush barriers. Append fills parts up to PartBytes
 * and rotates until Parts is reached. After that it keeps appending to the last part, accepting
 * only Error and higher up to TailBytes, then writes one truncation event and drops everything
 * else.
 */
using System.IO;
using System.Security;
using System.Text;
using System.Threading.Channels;

namespace DallaRen.Installer;

/// <summary>The bounded FA-17 file journal. Levels below Error are droppable away from the tail.</summary>
public sealed class FileDiagnosticSink : IDiagnosticSink, IAsyncDisposable
{
    private sealed record Entry(DiagnosticLevel Level, string? Line,
        TaskCompletionSource<bool>? Barrier = null);
    private readonly DiagnosticJournalLimits limits;
    private readonly string directory;
    private readonly string stem;
    /// <summary>
    /// Even with FullMode Wait, TryWrite returns false instead of blocking when 4096 entries are
    /// pending, so the line is lost rather than the caller stalling.
    /// </summary>
    private readonly Channel<Entry> queue = Channel.CreateBounded<Entry>(
        new BoundedChannelOptions(4096)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait
        });
    private readonly Task writer;
    private readonly HashSet<string> owned =
        new(StringComparer.OrdinalIgnoreCase);
    private FileStream? stream;
    private int part;
    private long tailBytes;
    private bool tail;
    private bool truncated;
    public string CurrentPath { get; private set; }
    /// <summary>Part paths this sink has created.</summary>
    public IReadOnlyCollection<string> OwnedPaths
    {
        get { lock (owned) return [.. owned]; }
    }
    public FileDiagnosticSink(string directory, string process, DiagnosticJournalLimits? limits = null,
        DateTimeOffset? startedAt = null)
    {
        this.directory = directory;
        this.limits = limits ?? DiagnosticJournalLimits.Default;
        // The stem joins the UTC start time in yyyyMMddTHHmmssZ form, the process argument and the
        // process id with hyphens.
        stem = $"{(startedAt ?? DateTimeOffset.UtcNow).UtcDateTime:yyyyMMdd'T'HHmmss'Z'}-{process}-{Environment.ProcessId}";
        CurrentPath = PartPath(0);
        lock (owned) owned.Add(CurrentPath);
        writer = Task.Run(WriteLoop);
    }

    /// <summary>
    /// Part 0 has no index suffix, and part 2 becomes the stem plus ".2.jsonl".
    /// </summary>
    private string PartPath(int index) => Path.Combine(
        directory, stem + (index == 0 ? "" : "." + index) + ".jsonl");

    public bool TryWrite(DiagnosticLevel level, string line) => queue.Writer.TryWrite(new(level, line));

    /// <summary>Await the writer consuming every entry queued before this barrier.</summary>
    public async Task<bool> FlushAsync(TimeSpan timeout)
    {
        var barrier = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!queue.Writer.TryWrite(new(DiagnosticLevel.Debug, null, barrier)))
            return false;
        // A timeout only stops the wait; the barrier stays queued and is still completed later.
        try { return await barrier.Task.WaitAsync(timeout).ConfigureAwait(false); }
        catch (TimeoutException) { return false; }
    }

    private async Task WriteLoop()
    {
        while (await queue.Reader.WaitToReadAsync())
        {
            var flush = false;
            var barriers = new List<TaskCompletionSource<bool>>();
            while (queue.Reader.TryRead(out var entry))
            {
                // Barriers are released only after the whole batch, including lines read after
                // them, has been written and flushed.
                if (entry.Barrier is not null) { barriers.Add(entry.Barrier); continue; }
                try { flush |= Append(entry.Level, entry.Line!); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
                { CloseStream(); }
            }
            // Flush(true) forces data to disk only when some line in the batch asked for it,
            // meaning an Error line or the truncation event.
            try { stream?.Flush(flush); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { CloseStream(); }
            foreach (var waiter in barriers) waiter.TrySetResult(true);
        }
        CloseStream();
    }

    private bool Append(DiagnosticLevel level, string line)
    {
        if (truncated) return false;
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        if (tail)
        {
            if (level < DiagnosticLevel.Error) return false;
            // With the default limits, once part 2 would pass 8 MiB, Error lines go on into that
            // same file until they total 2 MiB more.
            if (tailBytes + bytes.Length > limits.TailBytes)
            {
                truncated = true;
                Write(Encoding.UTF8.GetBytes(
                    DiagnosticJournal.Envelope(new JournalTruncatedEvent(DiagnosticJournal.Dropped), null) + "\n"));
                return true;
            }
            tailBytes += bytes.Length;
            Write(bytes);
            return level == DiagnosticLevel.Error;
        }
        EnsureStream();
        // The Length > 0 check lets a single line longer than PartBytes go into an empty part
        // instead of rotating without end.
        if (stream!.Length + bytes.Length > limits.PartBytes && stream.Length > 0)
        {
            // With Parts 3, only indexes 0 to 2 are used, and the recursive call goes through the
            // tail branch, so it recurses once.
            if (part + 1 >= limits.Parts) { tail = true; return Append(level, line); }
            CloseStream();
            part++;
            CurrentPath = PartPath(part);
            lock (owned) owned.Add(CurrentPath);
            EnsureStream();
        }
        Write(bytes);
        return level == DiagnosticLevel.Error;
    }
    private void EnsureStream()
    {
        if (stream is not null) return;
        Directory.CreateDirectory(directory);
        stream = new FileStream(CurrentPath, FileMode.Append, FileAccess.Write,
            FileShare.Read | FileShare.Write | FileShare.Delete);
    }
    private void Write(byte[] bytes)
    {
        EnsureStream();
        stream!.Write(bytes);
    }
    private void CloseStream() { try { stream?.Dispose(); } catch (IOException) { } stream = null; }

    public async ValueTask DisposeAsync()
    {
        queue.Writer.TryComplete();
        // If the writer has not finished within two seconds, disposal returns anyway and leaves
        // the stream to the still-running writer.
        try { await writer.WaitAsync(TimeSpan.FromSeconds(2)); } catch (TimeoutException) { }
    }
}
