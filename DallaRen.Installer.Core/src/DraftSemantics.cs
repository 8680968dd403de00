namespace DallaRen.Installer;

/// <summary>How a reviewed draft input is compared with its current value.</summary>
public static class DraftSemantics
{
    /// <summary>
    /// By value, so a revision matches by number and a plan digest by its exact text, not by
    /// reference.
    /// </summary>
    public static new bool Equals(object? reviewed, object? current) => object.Equals(reviewed, current);
}
