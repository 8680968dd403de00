using System.Threading;

namespace DallaRen.Installer;

/// <summary>
/// The current progress reporter, scoped by AsyncLocal so it travels through
/// awaits without leaking into unrelated work.
/// </summary>
public sealed class CoordinatorProgressScope : IDisposable
{
    static readonly AsyncLocal<Action<ProgressSample>> current = new();
    readonly Action<ProgressSample> previous;

    CoordinatorProgressScope(Action<ProgressSample> report)
    {
        previous = current.Value;
        current.Value = report;
    }

    public static Action<ProgressSample> Current => current.Value!;

    public static CoordinatorProgressScope Begin(Action<ProgressSample> report) => new(report);

    /// <summary>
    /// Restores the reporter that was current at Begin, so nested scopes must be disposed innermost
    /// first or an outer reporter is lost.
    /// </summary>
    public void Dispose() => current.Value = previous;
}
