using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace DallaRen.Installer;

/// <summary>
/// Runs named layout audits against the live window and records their measurements. An audit's body
/// may run off the UI thread, so element reads go through <see cref="Host"/>.
/// </summary>
internal static class RuntimeAudit
{
    private static readonly List<string> findings = [];

    /// <summary>The UI thread the audited window lives on; captured by the first audit started there.</summary>
    public static RuntimeAuditHost Host { get; private set; } = new(null);

    /// <summary>Runs the named audit, binding the host to the calling (UI) thread first.</summary>
    public static Task Match(string name, Func<Task> audit)
    {
        Bind();
        return audit();
    }

    public static Task<T> Match<T>(string name, Func<Task<T>> audit)
    {
        Bind();
        return audit();
    }

    /// <summary>Records one measurement of the named audit.</summary>
    public static void Check(string name, string finding)
    {
        lock (findings) findings.Add(name + ": " + finding);
    }

    /// <summary>The measurements so far, for the preview audit's proof.</summary>
    public static IReadOnlyList<string> Findings { get { lock (findings) return findings.ToArray(); } }

    /// <summary>
    /// Reads the caption's bottom edge several times on the UI thread and returns the lowest
    /// (largest) one in physical pixels, so a caption that grows while being measured is caught.
    /// </summary>
    public static async Task<int> CaptionOverlap(RuntimeAuditHost host, string element, XamlRoot root,
        Func<XamlRoot, double> captionBottom, int samples)
    {
        var bottom = 0d;
        for (var sample = 0; sample < Math.Max(1, samples); sample++)
            bottom = Math.Max(bottom, await host.InvokeAsync(() => captionBottom(root)));
        return (int)Math.Ceiling(bottom);
    }

    private static void Bind()
    {
        if (Host.Queue is null && DispatcherQueue.GetForCurrentThread() is { } queue) Host = new(queue);
    }
}

/// <summary>Marshals audit reads onto the window's dispatcher.</summary>
internal sealed class RuntimeAuditHost(DispatcherQueue? queue)
{
    public DispatcherQueue? Queue => queue;

    /// <summary>Runs inline when already on the UI thread (or when no thread is bound).</summary>
    public Task<T> InvokeAsync<T>(Func<T> read)
    {
        if (queue is null || queue.HasThreadAccess) return Task.FromResult(read());
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!queue.TryEnqueue(() =>
            {
                try { done.SetResult(read()); }
                catch (Exception exception) { done.SetException(exception); }
            }))
            done.SetException(new InvalidOperationException("The window's dispatcher has shut down"));
        return done.Task;
    }
}
