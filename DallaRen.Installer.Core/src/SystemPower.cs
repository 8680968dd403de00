using System.Runtime.InteropServices;

namespace DallaRen.Installer;

/// <summary>
/// Keeps the machine awake while Windows Installer or a backend task is at work. The execution
/// state belongs to the thread that set it, so each hold owns a thread that sets it and clears it
/// on release, whichever thread releases the hold.
/// </summary>
public static class SystemPower
{
    private const uint Continuous = 0x80000000;
    private const uint SystemRequired = 0x00000001;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <param name="reason">Names the holding thread, so a dump shows why the machine stays awake.</param>
    public static IDisposable Hold(string reason)
    {
        var release = new ManualResetEventSlim();
        // Off Windows there is no execution state to hold.
        if (!OperatingSystem.IsWindows()) return new Release(release);
        var held = new ManualResetEventSlim();
        new Thread(() =>
        {
            SetThreadExecutionState(Continuous | SystemRequired);
            held.Set();
            release.Wait();
            SetThreadExecutionState(Continuous);
        }) { IsBackground = true, Name = reason }.Start();
        held.Wait();
        return new Release(release);
    }

    private sealed class Release(ManualResetEventSlim release) : IDisposable
    {
        public void Dispose() => release.Set();
    }
}
