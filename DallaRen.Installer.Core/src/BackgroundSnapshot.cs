namespace DallaRen.Installer;

/// <summary>A value that arrives later and must never block what is already shown (tesseract-installer-spec.md, _dam/dam-ux-spec.md: "the catalog list loads asynchronously, never blocks the form"). One reader at a time, serialized behind the previous read: a second local discovery must not overlap a first, and must not return before it has read again on its behalf, because its caller is about to act on the answer.</summary>
public sealed class BackgroundSnapshot<T> where T : class
{
    private readonly Func<T> read;
    private readonly object gate = new();
    private T current;
    private Task<T>? pending;

    public BackgroundSnapshot(T initial, Func<T> read)
    {
        this.read = read;
        current = initial;
    }

    public T Current => Volatile.Read(ref current);

    /// <param name="fresh">Start a new read even while one is in flight; it waits for that read to finish and then reads again.</param>
    public Task<T> RefreshAsync(bool fresh = false)
    {
        lock (gate)
        {
            var previous = pending;
            if (!fresh && previous is not null && !previous.IsCompleted) return previous;
            return pending = Task.Run(async () =>
            {
                if (previous is not null && !previous.IsCompleted) try { await previous; } catch { }
                var result = read();
                Volatile.Write(ref current, result);
                return result;
            });
        }
    }
}
