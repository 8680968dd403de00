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
    /// <summary>The command ended with no outcome left to show: the workspace closed, or a host-key retry replaced it.</summary>
    Abandoned = 8,
    /// <summary>Only some of what the action covered was done, as when part of a retirement failed.</summary>
    Partial = 9,
    // The names setup's window journals a click, a close while already busy, and a close
    // turned away because the step cannot be cancelled.
    Clicked = Accepted,
    AlreadyInProgress = Busy,
    Redirected = Rejected,
    // The maintenance window's names: a home action that finished, one deferred while busy, a
    // confirmed dialog, and a removal the catalog refused.
    Succeeded = Completed,
    Success = Completed,
    Deferred = Busy,
    Confirmed = Accepted,
    Blocked = Rejected,
}
