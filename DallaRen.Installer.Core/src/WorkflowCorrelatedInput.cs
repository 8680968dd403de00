namespace DallaRen.Installer;

/// <summary>Names the task mutations whose outcome depends on a cancellation the user asked for.</summary>
public static class WorkflowCorrelatedInput
{
    public static bool CancellationMethod(string method) => method is "Cancel" or "CancelPreparation";
}
