using System.Runtime.InteropServices;

namespace DallaRen.Installer;

/// <summary>
/// Keeps the wanted taskbar state apart from the sink, so the state survives a sink that is not
/// there yet or fails, and is drawn again when the shell re-creates the taskbar button.
/// </summary>
internal sealed class TaskbarProgressDriver(Func<ITaskbarProgressSink> open)
{
    ITaskbarProgressSink? sink;

    public TaskbarProgressState Wanted { get; private set; }

    /// <summary>Whether the sink has taken the wanted state.</summary>
    public bool Applied { get; private set; }

    public void Set(TaskbarProgressState state)
    {
        if (Applied && state == Wanted) return;
        Wanted = state;
        Apply();
    }

    /// <summary>A new button has lost the old one's progress, so the wanted state goes out again.</summary>
    public void ButtonCreated() => Apply();

    public void Flash()
    {
        try
        {
            Sink().Flash();
        }
        catch (Exception exception) when (Unavailable(exception))
        {
        }
    }

    void Apply()
    {
        Applied = false;
        try
        {
            Sink().Set(Wanted);
            Applied = true;
        }
        catch (Exception exception) when (Unavailable(exception))
        {
        }
    }

    ITaskbarProgressSink Sink() => sink ??= open();

    /// <summary>The native calls are missing or refused (no shell, no COM): the taskbar stays as it is.</summary>
    static bool Unavailable(Exception exception) => exception is ExternalException or DllNotFoundException
        or EntryPointNotFoundException or PlatformNotSupportedException or InvalidCastException;
}
