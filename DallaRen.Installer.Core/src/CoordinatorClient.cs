/*
 * Runs the coordinator executable as a child process in "rpc" mode and exchanges newline-delimited
 * JSON with it. Each call writes one request with a fresh id to standard input, and a background
 * reader matches lines from standard output back to the waiting call through the pending map. The
 * child is started lazily under a lock and restarted after it exits or its connection fails. Its
 * standard error is kept in a bounded tail for the exit record written to the diagnostic journal.
 * Cancelled calls, and preparation calls whose connection ends, close the child's input and can
 * add it to a process-wide barrier keyed by executable path. That barrier refuses new calls until
 * the child is confirmed to have exited.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DallaRen.Installer;

public sealed class CoordinatorClient : ICoordinatorClient, IAsyncDisposable
{
    private readonly string executable;
    /// <summary>
    /// How long a cancelled call waits in total for its CancelRequest write and for the original
    /// request to settle before it is treated as unconfirmed. This is 15 seconds unless the
    /// constructor is given another positive value.
    /// </summary>
    private readonly TimeSpan cancellationSettlementTimeout;
    /// <summary>
    /// This field is static, so every instance in this process shares it. For each full executable
    /// path, compared case-insensitively, it holds the children keyed by process id that may still
    /// be running a preparation step. FailPreparation adds entries, and ObservePreparationExit
    /// removes them once the child is confirmed gone.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<int, Process>> unconfirmedPreparations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps only the last Capacity characters of the child's standard error but counts every byte
    /// ever appended, so Bytes can exceed the retained text. For example, 20,000 ASCII characters
    /// leave 16,384 characters in Text while Bytes reaches 20,000.
    /// </summary>
    private sealed class ErrorTail
    {
        public const int Capacity = 16 * 1024;
        public long Bytes;
        public void Append(ReadOnlySpan<char> text)
        {
            // The drain task appends while ObserveExit reads Text, so both go through the same
            // lock on the builder.
            lock (tail)
            {
                tail.Append(text);
                // The counters in the diagnostics schema are bytes, not UTF-16
                // characters: a chip, an em-dash, or an emoji costs more.
                Bytes += Encoding.UTF8.GetByteCount(text);
                // Trims from the front so that the most recent output is what remains.
                if (tail.Length > Capacity) tail.Remove(0, tail.Length - Capacity);
            }
        }
        public string Text
        {
            get
            {
                lock (tail) return tail.ToString();
            }
        }
        private readonly StringBuilder tail = new();
    }
    private ErrorTail? errorTail;
    private Task? exitObserver;
    private Process? process;
    private Task? reader, errors;
    /// <summary>
    /// The reader sets connectionFailed when the current child's output ends or a line cannot be
    /// handled, and a new child resets it. While it is set, EnsureStarted replaces the child
    /// instead of reusing it.
    /// </summary>
    private bool disposed, connectionFailed;
    /// <summary>
    /// Raised for event lines that are not progress samples, and only while the sending child is
    /// still the current one and the client is not disposed.
    /// </summary>
    public event Action<JsonElement>? EventReceived;
    public event Action<CoordinatorDiagnostic>? DiagnosticReceived;
    // Exposed so the user interface can say where the file is when a request
    // fails, rather than pointing at a directory it has to guess at.
    public string DiagnosticsPath { get; }
    /// <summary>
    /// True when no child of this executable is registered, or when none of the registered ones is
    /// still running. An exited owner therefore stops blocking even before its observer removes it.
    /// The path is normalized first, so different spellings of the same executable map to one
    /// entry.
    /// </summary>
    public static bool IsPreparationSettled(string executable) =>
        !unconfirmedPreparations.TryGetValue(Path.GetFullPath(executable), out var owners) ||
        !owners.Values.Any(IsRunning);
    /// <summary>
    /// One outstanding call. Owner ties the request to the child it was written to, so a later
    /// child cannot settle it. Preparation selects the fail-closed path when the connection ends,
    /// and Watch and StartedAt feed the client-side timing in diagnostics.
    /// </summary>
    private sealed record PendingRequest(
        Process? Owner,
        TaskCompletionSource<JsonElement> Completion,
        Action<ProgressSample>? Progress,
        bool Preparation,
        CancellationToken Cancellation,
        string Method,
        DateTimeOffset StartedAt = default,
        Stopwatch? Watch = null,
        DiagnosticScopeId? Scope = null);
    /// <summary>
    /// Keyed by the request's 32-character hex id. An entry is added before the request is written
    /// and removed when the call returns or fails.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingRequest> pending = new();
    /// <summary>
    /// Held from writing a request until that request settles, so each instance has at most one
    /// call in flight. The CancelRequest message waits on the same semaphore.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1, 1);
    /// <summary>
    /// Guards process, its tasks, connectionFailed and disposed. Monitor is re-entrant, so
    /// EnsureStarted can take the lock again from inside CallCoreAsync.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Throws ArgumentOutOfRangeException for a zero or negative timeout. Each instance gets its
    /// own diagnostics file, named from the current process id and a new GUID, under local
    /// application data unless a directory is given. The file is not created here.
    /// </summary>
    public CoordinatorClient(string executable, string? diagnosticsDirectory = null,
        TimeSpan? cancellationSettlementTimeout = null)
    {
        this.executable = Path.GetFullPath(executable);
        this.cancellationSettlementTimeout = cancellationSettlementTimeout ?? TimeSpan.FromSeconds(15);
        if (this.cancellationSettlementTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(cancellationSettlementTimeout));
        var directory = diagnosticsDirectory ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "DallaRen", "Maintenance", "diagnostics");
        DiagnosticsPath = Path.Combine(directory,
            $"requests-{Environment.ProcessId}-{Guid.NewGuid():N}.jsonl");
    }
    /// <summary>
    /// Moves the call onto the thread pool. If the token is already cancelled, Task.Run returns a
    /// cancelled task without running the call.
    /// </summary>
    public Task<JsonElement> CallAsync(string method, object parameters, CancellationToken cancellationToken = default) =>
        Task.Run(() => CallCoreAsync(method, parameters, cancellationToken), cancellationToken);
    private async Task<JsonElement> CallCoreAsync(string method, object parameters, CancellationToken cancellationToken)
    {
        Process child;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Every non-preparation request crosses this line. An installer that
            // failed while a preparation step still ran must not permit the
            // administrator to start another one merely by relaunching.
            if (!IsPreparationSettled(executable))
                throw new CoordinatorException("PREPARATION_STATE_UNCONFIRMED", null, remote: false);
            child = EnsureStarted();
            // Still under the lock: the reader cannot install an error between
            // these two statements.
            if (connectionFailed) throw new IOException("installerCoordinatorDisconnected");
        }
        var id = Guid.NewGuid().ToString("N");
        // The params member is omitted entirely when parameters is null.
        object? envelope = parameters is null
            ? new { id, method }
            : new { id, method, @params = parameters };
        // Only requests that carry a previous revision count as preparation steps. If the
        // connection ends while one is outstanding, it fails with PREPARATION_STATE_UNCONFIRMED
        // instead of the read error.
        bool preparation =
            parameters is Protocol.Request { PreviousRevision: not null } or
            Protocol.UpdateRequest { PreviousRevision: not null };
        // Continuations run asynchronously, so settling the request from the reader loop does not
        // run the caller's code on the reader's thread.
        var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Acquired outside the try, so a cancellation while waiting here releases nothing.
        await writes.WaitAsync(cancellationToken);
        try
        {
            // A duplicate id cannot be tracked, so it is reported as a protocol error instead of
            // overwriting another request.
            if (!pending.TryAdd(id, new(child, completion, null, preparation, cancellationToken, method,
                DateTimeOffset.Now, Stopwatch.StartNew())))
                throw new CoordinatorException("COORDINATOR_PROTOCOL", null, remote: false);
            // Runs on a pool thread when the token is cancelled: it first releases the caller's
            // await as cancelled, then sends CancelRequest and watches the settlement in the
            // background. If the token is already cancelled, Register runs this at once.
            var registration = cancellationToken.Register(() => _ = Task.Run(() =>
            {
                completion.TrySetCanceled(cancellationToken);
                _ = CancelResourceRequest(child, id);
            }));
            string line = JsonSerializer.Serialize(envelope);
            await child.StandardInput.WriteLineAsync(line.AsMemory(), cancellationToken);
            await child.StandardInput.FlushAsync(cancellationToken);
            // Awaits the reader's response while still holding the write semaphore. If the token
            // ends the wait, the catch hands FailPreparation a fresh, uncompleted completion so it
            // is not skipped as already settled. FailPreparation then closes the child's input
            // and, while the child runs, adds it to the barrier, whatever kind of request was
            // cancelled.
            try { return await completion.Task; }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Until this child exits, its worker can still create, delete,
                // or reattach the resource. A cancelled caller therefore has no
                // safe recovery action of its own.
                FailPreparation(new(
                    child,
                    new TaskCompletionSource<JsonElement>(),
                    null,
                    true,
                    cancellationToken,
                    method));
                // Observes any fault on the abandoned completion so that it is not reported as an
                // unobserved task exception.
                _ = completion.Task.ContinueWith(
                    task => _ = task.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
                // Rethrows the caller's cancellation, unless the child has exited; in that case
                // the outer filter turns it into COORDINATOR_DISCONNECTED.
                throw;
            }
            finally
            {
                // Unregistered and removed on every exit path, so a late response for this id
                // finds nothing pending and is skipped.
                registration.Dispose();
                pending.TryRemove(id, out _);
            }
        }
        catch when (child.HasExited)
        {
            // The child can disappear after the write succeeds. A closed stdout
            // is also a disconnected connection.
            lock (gate)
            {
                // Once the child has exited, any failure, cancellation included, is reported as a
                // disconnect. The fields are cleared only if no newer child has replaced this one.
                // The old tasks are dropped without being awaited, and the next call can start a
                // fresh child.
                if (process == child)
                {
                    process = null;
                    reader = errors = exitObserver = null;
                    child.Dispose();
                }
            }
            throw new CoordinatorException("COORDINATOR_DISCONNECTED", null);
        }
        finally
        {
            // Released on every path, including the disconnect, so the next call or a waiting
            // CancelRequest can write.
            writes.Release();
        }
    }
    /// <summary>
    /// Sends a CancelRequest naming the original id, then waits for the original request to settle,
    /// all within one deadline. If the deadline passes or the write fails, a still-pending request
    /// goes through FailPreparation. Other errors during the wait are ignored.
    /// </summary>
    private async Task CancelResourceRequest(Process child, string requestId)
    {
        using var deadline = new CancellationTokenSource(cancellationSettlementTimeout);
        try
        {
            var request = JsonSerializer.Serialize(new
            {
                id = Guid.NewGuid().ToString("N"),
                method = "CancelRequest",
                @params = new { requestId }
            });
            await writes.WaitAsync(deadline.Token);
            try
            {
                // An exited child has nothing to write to, so the original request is left to the
                // wait below.
                if (!child.HasExited)
                {
                    await child.StandardInput.WriteLineAsync(request.AsMemory(), deadline.Token);
                    await child.StandardInput.FlushAsync(deadline.Token);
                }
            }
            finally
            {
                writes.Release();
            }

            // Only an id that is still pending is waited on. Once CallCoreAsync has returned, its
            // finally block has already removed the id.
            if (pending.TryGetValue(requestId, out var original))
            {
                try { await original.Completion.Task.WaitAsync(deadline.Token); }
                catch (OperationCanceledException) when (deadline.IsCancellationRequested)
                {
                    // The worker may still be running outside this Process
                    // object. A post-exit observer therefore cannot clear the
                    // barrier: the owner index must do so only after a
                    // confirmed wait.
                    FailPreparation(original);
                }
                catch { }
            }
        }
        catch
        {
            if (pending.TryGetValue(requestId, out var current))
                FailPreparation(current);
        }
    }
    /// <summary>
    /// Returns the live child unless it has exited or its connection failed. Otherwise it reaps the
    /// old child in the background and starts a new one with the rpc argument, in the executable's
    /// own directory. The barrier is checked again here, so a restart is also refused while a
    /// registered child runs.
    /// </summary>
    private Process EnsureStarted()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!IsPreparationSettled(executable))
                throw new CoordinatorException("PREPARATION_STATE_UNCONFIRMED", null, remote: false);
            if (process is { HasExited: false } && !connectionFailed) return process;
            if (!File.Exists(executable)) throw new FileNotFoundException("installerCoordinatorMissing", executable);
            if (process is not null)
            {
                CloseInput(process);
                // Not awaited: Reap disposes the old process only after it exits and its three
                // tasks finish.
                Reap(process, reader, errors, exitObserver);
            }
            var info = GoChildProcess.StartInfo(executable);
            info.WorkingDirectory = Path.GetDirectoryName(executable);
            info.ArgumentList.Add("rpc");
            process = Process.Start(info) ?? throw new IOException("installerCoordinatorMissing");
            connectionFailed = false;
            // Recorded before either descendant observer is installed: therefore
            // it precedes any request that could use this process.
            DiagnosticJournal.Write(new CoordinatorProcessEvent("start", process.Id, null, null, null));
            // The tail must exist before the drain starts, and the drain task must exist before
            // ObserveExit, which waits on it for the last output.
            errorTail = new();
            errors = DrainErrors(process, errorTail);
            reader = ReadResponses(process);
            exitObserver = ObserveExit(process, errors, errorTail);
            return process;
        }
    }
    /// <summary>
    /// Reads standard error in chunks of 4,096 characters until the stream ends.
    /// </summary>
    private static async Task DrainErrors(Process child, ErrorTail tail)
    {
        var buffer = new char[4096]; int count;
        while ((count = await child.StandardError.ReadAsync(buffer)) != 0)
            tail.Append(buffer.AsSpan(0, count));
    }
    /// <summary>
    /// Captures the pid and start time first, waits for exit, then gives the error drain up to two
    /// seconds before recording. The exit counts as abnormal when the code is non-zero or the error
    /// tail yields any stack frames, and only then are frames recorded; otherwise the code is
    /// empty. The three caught exception types end the observer without writing a record.
    /// </summary>
    private static async Task ObserveExit(Process child, Task stderr, ErrorTail tail)
    {
        try
        {
            var pid = child.Id;
            var startedAt = child.StartTime;
            await child.WaitForExitAsync();
            // The event's counters must include diagnostics flushed moments
            // before the process handle becomes signalled.
            try { await stderr.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch (Exception ex) when (ex is TimeoutException or IOException or InvalidOperationException) { }
            var exitCode = child.ExitCode;
            // Measured from the process start time, not from when this client asked for the start.
            var duration = (long)(child.ExitTime - startedAt).TotalMilliseconds;
            var evidence = CoordinatorCrash.Signature(tail.Text);
            var abnormal = exitCode != 0 || evidence.Frames.Count > 0;
            DiagnosticJournal.Write(new CoordinatorProcessEvent(
                "exit", pid, exitCode, duration, tail.Bytes,
                abnormal ? evidence.Frames.Select(f => new DiagnosticTypeName(f)).ToArray() : null,
                abnormal ? evidence.Code : ""));
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
    }
    /// <summary>
    /// Runs for the life of one child and handles one JSON document per output line: broadcast
    /// events, progress, diagnostics, then the final error or result. It stops when output closes
    /// or any line fails to parse or handle, and the finally then fails every request owned by this
    /// child.
    /// </summary>
    private async Task ReadResponses(Process child)
    {
        Exception exception = new IOException("installerCoordinatorDisconnected");
        string? line = null;
        try
        {
            while ((line = await child.StandardOutput.ReadLineAsync()) is not null)
            {
                using var document = JsonDocument.Parse(line);
                if (document.RootElement.TryGetProperty("event", out var valueEvent))
                {
                    // Events that are not progress samples go to EventReceived as a clone, since
                    // the document is disposed after each line.
                    var shared = ProgressSample.Parse(valueEvent);
                    if (shared is null)
                    {
                        bool owned;
                        lock (gate) owned = ReferenceEquals(process, child) && !disposed;
                        if (owned)
                            try { EventReceived?.Invoke(valueEvent.Clone()); }
                            catch { }
                    }
                }
                // Lines without an id, or with an id that is no longer pending, stop here. An
                // event line with an id that is not a progress sample still falls through to
                // settlement below.
                if (!document.RootElement.TryGetProperty("id", out var value) ||
                    !pending.TryGetValue(value.GetString() ?? "", out var request))
                    continue;
                // A child paired with another session may neither settle this
                // request nor consume its single response.
                if (request.Owner != child) continue;
                // A progress sample never settles the request. It goes to the request's callback,
                // whose exceptions are ignored.
                if (document.RootElement.TryGetProperty("event", out var progress))
                {
                    var sample = ProgressSample.Parse(progress);
                    if (sample is not null)
                    {
                        try { request.Progress?.Invoke(sample); }
                        catch { }
                        continue;
                    }
                }
                var completion = request.Completion;
                if (document.RootElement.TryGetProperty("diagnostics", out var diagnostics))
                {
                    var failed = document.RootElement.TryGetProperty("error", out var failedError);
                    var code = failed && failedError.TryGetProperty("code", out var diagnosticCode) ?
                        diagnosticCode.GetString() ?? "" : "";
                    // For example, an error with code CANCELLED gives "cancelled", any other error
                    // gives "failed", and no error gives "completed".
                    var outcome = failed ? code == "CANCELLED" ? "cancelled" : "failed" : "completed";
                    var event_ = CoordinatorDiagnostics.Parse(value.GetString(), request.Method, outcome, diagnostics);
                    if (event_ is not null)
                    {
                        // Adds client-side facts to the child's record. These are
                        // invariant-culture timestamps with milliseconds and offset, the
                        // stopwatch's elapsed time, a sanitized error code, the error kind only
                        // when it is a string, and the session only when the journal is enabled.
                        var final = event_ with
                        {
                            At = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", System.Globalization.CultureInfo.InvariantCulture),
                            StartedAt = request.Watch is null ? null :
                                request.StartedAt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", System.Globalization.CultureInfo.InvariantCulture),
                            ClientElapsedMs = request.Watch?.ElapsedMilliseconds,
                            ErrorCode = failed ? DiagnosticCode.Sanitize(code) : null,
                            Kind = failed && failedError.TryGetProperty("kind", out var kind) &&
                                kind.ValueKind == JsonValueKind.String ? CoordinatorCrash.SafeKind(kind.GetString()) : null,
                            Scope = request.Scope is { Value.Length: > 0 } scope ? scope.Value : null,
                            Session = DiagnosticJournal.Enabled ? DiagnosticJournal.SessionId : null
                        };
                        // Appended to this instance's file before subscribers see it, and a
                        // subscriber exception cannot stop the reader.
                        CoordinatorDiagnostics.Append(DiagnosticsPath, final);
                        try { DiagnosticReceived?.Invoke(final); }
                        catch { }
                    }
                }
                // An error takes precedence over a result. A line with an id but neither member
                // leaves the request waiting.
                if (document.RootElement.TryGetProperty("error", out var error))
                    completion.TrySetException(new CoordinatorException(
                        error.GetProperty("code").GetString() ?? "unknown",
                        error.TryGetProperty("message", out var message) ? message.GetString() : null,
                        remote: true));
                else if (document.RootElement.TryGetProperty("result", out var result))
                {
                    completion.TrySetResult(result.Clone());
                }
            }
        }
        catch (Exception ex)
        {
            // The default IOException stands for a normal end of output. Any other error, such as
            // an unparsable line, replaces it.
            exception = ex;
        }
        finally
        {
            // A pipe break does not prove that the worker's descendants
            // stopped. Publish this terminal state together with the response
            // failure.
            lock (gate) if (ReferenceEquals(process, child)) connectionFailed = true;
            // Only this child's requests are failed. Preparation requests go through the barrier,
            // and the others fail with the reading error.
            foreach (var request in pending.Values)
                if (request.Owner == child)
                {
                    if (request.Preparation) FailPreparation(request);
                    else request.Completion.TrySetException(exception);
                }
        }
    }
    /// <summary>
    /// A process object that can no longer be queried counts as not running.
    /// </summary>
    private static bool IsRunning(Process child)
    {
        try { return !child.HasExited; }
        catch (InvalidOperationException) { return false; }
    }
    /// <summary>
    /// Settles a request whose outcome is unknown, and does nothing if it already settled. It
    /// closes the owner's input. If the owner has exited and cancellation was requested, it cancels
    /// normally. Otherwise it fails with PREPARATION_STATE_UNCONFIRMED, first registering a
    /// still-running owner in the barrier.
    /// </summary>
    private void FailPreparation(PendingRequest request)
    {
        if (request.Completion.Task.IsCompleted) return;
        CloseInput(request.Owner!);
        if (!IsRunning(request.Owner!))
        {
            // With a confirmed worker exit there is no source of a late
            // response: a cancellation may therefore use the ordinary retry
            // path. Any other failure remains fail-closed below.
            if (request.Cancellation.IsCancellationRequested)
            {
                request.Completion.TrySetCanceled(request.Cancellation);
                return;
            }
        }
        // Checked again rather than reusing the earlier answer, so an owner that exited in between
        // is not registered.
        if (IsRunning(request.Owner!))
        {
            var owners = unconfirmedPreparations.GetOrAdd(executable, _ => new());
            // TryAdd keeps one observer per process id, and the observer task is not awaited.
            if (owners.TryAdd(request.Owner!.Id, request.Owner!)) ObservePreparationExit(owners, request.Owner!);
        }
        request.Completion.TrySetException(new CoordinatorException("PREPARATION_STATE_UNCONFIRMED", null, remote: false));
    }
    /// <summary>
    /// Removes the child from the barrier once its exit is confirmed. The id is read before
    /// waiting. If the wait throws, removal still happens as long as the child reads as not
    /// running.
    /// </summary>
    private static async Task ObservePreparationExit(ConcurrentDictionary<int, Process> owners, Process child)
    {
        var id = child.Id;
        try { await child.WaitForExitAsync(); }
        catch (InvalidOperationException) { }
        finally
        {
            if (!IsRunning(child)) owners.TryRemove(id, out _);
        }
    }
    /// <summary>
    /// Runs disposal on the pool and completes without waiting for the child to exit; reaping
    /// continues in the background.
    /// </summary>
    public ValueTask DisposeAsync() => new(Task.Run(DisposeCoreAsync));
    private Task DisposeCoreAsync()
    {
        lock (gate)
        {
            // Repeated disposal does nothing. Once disposed is set, calls and restarts throw
            // ObjectDisposedException, and the reader stops raising events.
            if (disposed) return Task.CompletedTask;
            disposed = true;
            if (process is not null)
            {
                CloseInput(process);
                Reap(process, reader, errors, exitObserver);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ends the stream the child reads requests from. Errors from an already closed or released
    /// stream are ignored.
    /// </summary>
    private static void CloseInput(Process child)
    {
        try { child.StandardInput.Close(); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { }
    }

    /// <summary>
    /// Waits for the child to exit, then for its reader, drain and exit observer in that order, and
    /// disposes the process in every case.
    /// </summary>
    private static async Task Reap(Process child, Task? responses, Task? stderr, Task? exit)
    {
        try
        {
            await child.WaitForExitAsync();
            if (responses is not null) await responses;
            if (stderr is not null) await stderr;
            if (exit is not null) await exit;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { }
        finally { child.Dispose(); }
    }

}
