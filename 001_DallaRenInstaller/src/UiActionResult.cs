using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>The result of a user interface action.</summary>
public enum UiActionResult
{
    /// <summary>
    /// Started is the default value, so an unset result reads as started rather than Failed.
    /// </summary>
    Started = 0,
    Accepted = 1,
    Busy = 2,
    Rejected = 3,
    NoChanges = 4,
    Completed = 5,
    Failed = 6,
    Cancelled = 7,
}
