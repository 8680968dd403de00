namespace DallaRen.Installer;

/// Runs one background channel probe for the setup window and reports its answer,
/// unless the probe was stopped before the answer arrived.
public sealed class SetupChannelProbe
{
    public static readonly TimeSpan SettleWait = TimeSpan.FromSeconds(5);

    readonly CancellationTokenSource stop = new();
    Task running = Task.CompletedTask;

    public bool Started { get; private set; }

    /// Starts the probe once; a failing probe or a failing callback is ignored.
    public void Start(Func<CancellationToken, Task<bool?>> probe, Action<bool> answered)
    {
        // Only the first call starts a probe. Later calls do nothing, even after that probe has
        // finished.
        if (Started) return;
        Started = true;
        running = Task.Run(async () =>
        {
            bool? answer;
            try { answer = await probe(stop.Token); }
            catch (Exception) { answer = null; }
            // A null answer, whether returned or produced by a throw, reports nothing. So does an
            // answer that arrives after cancellation was requested.
            if (answer is not bool value || stop.IsCancellationRequested) return;
            try { answered(value); }
            catch (Exception) { }
        });
    }

    public void Stop()
    {
        // Cancel can rethrow failures from registered token callbacks as an AggregateException.
        try { stop.Cancel(); }
        catch (AggregateException) { }
    }

    /// Gives a running probe a bounded time to finish, then cancels it and waits for it.
    public async Task SettleAsync(TimeSpan wait, CancellationToken cancel = default)
    {
        if (!running.IsCompleted)
        {
            try { await running.WaitAsync(wait, cancel); }
            catch (Exception e) when (e is TimeoutException or OperationCanceledException) { }
        }
        // Cancel only after the bounded wait, so a probe still running past it sees the token. The
        // task catches everything, so awaiting it does not throw.
        stop.Cancel();
        await running;
    }
}
