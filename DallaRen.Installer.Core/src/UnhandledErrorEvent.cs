using System.Diagnostics;

namespace DallaRen.Installer;

/// <summary>
/// An error that escaped a command's execution. It records the exception's type and HResult, and the code of a
/// <see cref="CoordinatorException"/>, or otherwise the exception's message. It also records up to 30 managed
/// frames that resolve to a method.
/// </summary>
public sealed record UnhandledErrorEvent(DiagnosticWord Source, DiagnosticTypeName ExceptionType, int HResult, DiagnosticCode Code, IReadOnlyList<DiagnosticTypeName> Frames) : DiagnosticEvent
{
    public override string Kind => "error.unhandled";

    public override DiagnosticLevel Level => DiagnosticLevel.Error;

    public static UnhandledErrorEvent From(string source, Exception error)
    {
        // File info is not requested, because only the declaring type and method name of each
        // frame are kept.
        var frames = new StackTrace(error, fNeedFileInfo: false).GetFrames()
            .Select(frame =>
            {
                var method = frame.GetMethod();
                // A method with no declaring type yields a name that starts with a dot.
                return method is null ? default : new DiagnosticTypeName(method.DeclaringType?.FullName + "." + method.Name);
            })
            .Where(frame => frame.Value.Length > 0)
            .Take(30)
            .ToArray();

        // A coordinator exception's code replaces the message.
        return new UnhandledErrorEvent((DiagnosticWord)source, (DiagnosticTypeName)error.GetType().FullName!, error.HResult, (DiagnosticCode)(error is CoordinatorException coded ? coded.Code : error.Message), frames);
    }
}
