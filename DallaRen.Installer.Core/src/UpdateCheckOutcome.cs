using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>The result of an update check.</summary>
public enum UpdateCheckOutcome
{
    /// <summary>
    /// ToolUpdate is the default value, not Current, so an unset outcome reads as a tool update.
    /// </summary>
    ToolUpdate = 0,
    ToolUpdateRequired = 1,
    ClientUpdate = 2,
    ServerUpdate = 3,
    Current = 4,
    NoChannel = 5,
    Unreadable = 6,
}
