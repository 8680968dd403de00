namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace
{
    /// <summary>One launch of the composite bundle: its progress goes to the journal and the request bar.</summary>
    private sealed class NativeLaunch
    {
        public NativeAttempt attempt;

        public NativeProgressJournal progressJournal;

        public bool rolledBack;

        internal void OnProgress(SetupProgressMessage message)
        {
            if (!message.IsValid) return;
            progressJournal?.Progress(attempt.attemptId, message);
            rolledBack |= message.Stage == "rollback";
            attempt.apply.ReportProgress(message.NativeMessageKey(false), message.Percent);
        }
    }
}
