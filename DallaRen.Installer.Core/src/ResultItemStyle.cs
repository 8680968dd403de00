namespace DallaRen.Installer;

/// <summary>How a result mark reads: plain, or asking the user to act on that module.</summary>
public enum ResultItemStyle
{
    None,
    Action,
}
