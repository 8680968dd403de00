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
}

/// <summary>The group an entry is listed under on the home screen.</summary>
public enum HomeGroup
{
    Managed = 0,
    Unfinished = 1,
    Undeployed = 2,
    Connection = 3,
}
