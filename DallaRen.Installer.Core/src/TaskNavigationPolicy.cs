using System.Globalization;

namespace DallaRen.Installer;

/// <summary>
/// The task page's ways out and back in: leaving home, and what a refused Reconnect says.
/// </summary>
public static class TaskNavigationPolicy
{
    /// <summary>
    /// A failed read leaves the page disconnected when it already was, or when the code breaks
    /// the connection the task is watched through.
    /// </summary>
    public static bool LeavesDisconnected(bool connected, string code) =>
        !connected || code.StartsWith("SSH_", StringComparison.Ordinal)
            || code is "OPERATION_CONNECTION_CHANGED" or "OPERATION_IDENTITY_CHANGED";

    /// <summary>A refused Reconnect says when (14:05), why and what to do, and the code apart.</summary>
    public static (string Line, string Code) ReconnectFailure(string code, DateTime observed,
        Func<string, string> text) =>
        ($"{observed.ToString("HH:mm", CultureInfo.CurrentCulture)} · {text(UsabilityPresentation.FailureTitle(code))}\n{text(UsabilityPresentation.FailureHint(code))}",
            string.Format(CultureInfo.CurrentCulture, text("installerTaskErrorCode"), code));

    public static bool ReturnEnabled(bool commandActive) => !commandActive;

    /// <summary>Home is the primary way on only once the task is done and nothing is left to launch.</summary>
    public static bool ReturnIsPrimary(bool completed, bool verified, bool launchOffered) =>
        completed && verified && !launchOffered;

    /// <summary>
    /// The way home keeps one name in every task state, so it is always found in the same words;
    /// leaving never stops the task.
    /// </summary>
    public static string ReturnKey(string state, bool connected, bool cancelPending) =>
        "installerEditorReturn";
}
