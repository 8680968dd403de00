namespace DallaRen.Installer;

/// <summary>
/// Loading progress of the retained backup copies.
/// </summary>
public enum BackupListState
{
    /// <summary>
    /// NotRead is the default and differs from Loaded with zero copies: no read was attempted.
    /// </summary>
    NotRead = 0,
    Loading = 1,
    Failed = 2,
    Loaded = 3,
}

/// <summary>
/// One advisory announcement beside the composite action lane.
/// </summary>
public enum AiRunsNoticeKind
{
    None = 0,
    Running = 1,
    Unknown = 2,
}
