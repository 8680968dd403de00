namespace DallaRen.Installer;

/// <summary>
/// Holds the one task a Cancel has been sent for, so a second press or a re-render never sends
/// another Cancel for it and the page can say the cancel is pending.
/// </summary>
public sealed class TaskCancelGate
{
    private string? pending;

    /// <summary>False while another cancel holds the gate.</summary>
    public bool TryBegin(string operationId)
    {
        if (pending is not null) return false;
        pending = operationId;
        return true;
    }

    public bool Pending(string operationId) => pending is not null && pending == operationId;

    public void Clear() => pending = null;
}
