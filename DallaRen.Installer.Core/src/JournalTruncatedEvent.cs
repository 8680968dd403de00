/*
 * Marks where the file journal stopped accepting lines, logged at Warn.
 */
namespace DallaRen.Installer;

public sealed record JournalTruncatedEvent(long Dropped) : DiagnosticEvent
{
    public override string Kind => "journal.truncated";
    public override DiagnosticLevel Level => DiagnosticLevel.Warn;
}
