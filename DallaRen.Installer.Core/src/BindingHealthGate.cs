namespace DallaRen.Installer;

/// <summary>
/// A complete binding answer is the evidence that the handoff's health may be read again; the
/// pulse starts that refresh without holding up the caller.
/// </summary>
public static class BindingHealthGate
{
    public static void Pulse(Func<Task> refresh) => _ = refresh();
}
