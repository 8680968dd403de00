namespace DallaRen.Installer;

/// <summary>
/// A failure of setup's helper or child as setup shows and journals it: the detail text, the key or
/// code it is filed under, and that key's argument.
/// </summary>
public sealed record DiagnosticChildFailure(string? Detail, string EventName, string? Argument = null)
{
    /// <summary>The detail setup publishes; its leading code is what the journal records.</summary>
    public string SetupDiagnosticCode() => Detail ?? (Argument is null ? EventName : EventName + ": " + Argument);
}
