namespace DallaRen.Installer;

/// <summary>
/// Which area a status belongs to.
/// </summary>
public enum StatusDomain
{
    Environment = 0,
    Client = 1,
    Device = 2,
    Notice = 3,
}

/// <summary>
/// What a status value represents on its own. Pending and Info separate a known
/// not-yet-started value from an attention-worthy unknown answer.
/// </summary>
public enum StatusKind
{
    /// <summary>
    /// None is the default, so an unset status shows nothing rather than Pending.
    /// </summary>
    None = 0,
    Pending = 1,
    Info = 2,
    Running = 3,
    Success = 4,
    Caution = 5,
    Failure = 6,
    PartialSuccess = 7,
    Unconfirmed = 8,
    // The names the UI parts draw by: no badge, spinner, hollow ring, and the coloured marks.
    Idle = None,
    Busy = Running,
    Unknown = Pending,
    Done = Success,
    Attention = Caution,
    Problem = Failure,
    // The connection states the parts gallery shows, as the connection map classifies them.
    NotChecked = Pending,
    Checking = Running,
    Connected = Info,
    Authenticated = Success,
    Unreachable = Failure,
    // Setup's title without a badge, and its release notice line.
    Neutral = None,
    Notice = Info,
    // The workspace pages' words for the same marks: task, claim, backup and removal states.
    Warning = Caution,
    Ready = Success,
    Succeeded = Success,
    Completed = Success,
    Waiting = Running,
    Active = Running,
    Failed = Failure,
    Error = Failure,
    Rejected = Failure,
    Action = Caution,
    NeedsAction = Caution,
    Review = Caution,
    NonBlocking = Info,
}

/// <summary>The group an entry is listed under on the home screen.</summary>
public enum HomeGroup
{
    Managed = 0,
    Unfinished = 1,
    Undeployed = 2,
    Connection = 3,
}
