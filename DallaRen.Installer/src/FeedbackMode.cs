namespace DallaRen.Installer;

/// <summary>
/// Where notices go when the body runs short (FramePolicy.Feedback).
/// </summary>
public enum FeedbackMode
{
    Docked,
    NoticeOneLine,
    Stacked,
}
