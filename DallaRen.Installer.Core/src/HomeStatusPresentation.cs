using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>
/// Both fields are display keys, never text. A null StatusKey carries no status at all, as Failed
/// uses it, and NoteKey is optional.
/// </summary>
public sealed record RowCheckState(string? StatusKey, string? NoteKey = null);

// The visible outcome of pressing the Home page's environment check (see
// crates/dallaren/installer/SPEC.md §4.1). The form keeps a refresh token, a
// completion count and a deadline; this names which fact each of those needs
// a sentence for. Text only travels as display keys, so the whole surface
// stays under test without a Figure, and which key the session log receives
// never depends on the shell culture the installer happens to run under.
//
// A refresh advertises what it CAN sweep rather than how long that takes: a
// single reading is allowed to run for as long as the reading legitimately
// needs (a forwarder being added to a number of dispatch targets multiplies
// the health read-back per target), so a figure would be wrong the way
// "five to twenty seconds" was wrong. What it promises is that a sweep always
// ends in one of two sentences, and that either sentence lands once every row
// has answered — never on a deadline that someone can outwait.
public static class HomeStatusPresentation
{
    public static string Refreshed(Func<string, string> text, DateTimeOffset now) =>
        string.Format(text("installerHomeRefreshed"), ClientLaunchPresentation.Clock(now));

    /// <summary>
    /// Index and total fill {0} and {1} as given, with no range check. For example, 2 and 5 put "2"
    /// and "5" into the key's format.
    /// </summary>
    public static string Checking(Func<string, string> text, int index, int total) =>
        string.Format(text("installerHomeCheckingEnvironments"), index, total);

    // Closes a sweep with its own end state: one host can hold the runtime's
    // answer after its panel row has already landed, so the running count on
    // the last row is never, by itself, the whole session.
    public static string CheckFinished(Func<string, string> text, DateTimeOffset now) =>
        string.Format(text("installerHomeCheckFinished"), ClientLaunchPresentation.Clock(now));

    // What ends a sweep. A runtime that survives its own shutdown settles its
    // rows after Home is already shown again, and if the runtime never answers
    // nothing bounds that wait, because the rows are the thing being read.
    // Controls unlock on the first of the two, never on the clock.
    public static string SweepEnded(
        Func<string, string> text, DateTimeOffset now, int rows, int answered) =>
        rows == 0
            ? text("installerHomeNothingToCheck")
            : answered > 0 ? CheckFinished(text, now) : null;

    /// <summary>
    /// This is the per-row overload: inPlace picks which of the two checking keys the row shows.
    /// </summary>
    public static RowCheckState Checking(bool inPlace) =>
        new(inPlace ? "installerHomeChecking" : "installerHomeCheckingRow");

    public static RowCheckState TimedOut() =>
        new("installerHomeCheckTimedOut");

    // A failed read belongs to that row alone. The code explains it only where
    // a precondition is not met — a network read the await abandoned, which
    // not every runtime ships — and never becomes the row's STATUS: that slot
    // is not the subject's to write on, and a degraded state must not read as
    // the runtime being absent merely because its network read failed.
    public static RowCheckState Failed(string? errorCode) => new(
        null,
        UsabilityPresentation.RuntimeUnavailable(errorCode)
            ? null
            : UsabilityPresentation.HomeFailureHint(errorCode));

    // The pre-completion state of a control the operator has just pressed.
    // Restart is the single operator verb that replaces both halves; the
    // checkout owns the exact Windows operation and rollback.
    public static RowCheckState Changing(string action) => action switch
    {
        "start" => new("installerHomeServicesStarting"),
        "stop" => new("installerHomeServicesStopping"),
        "restart" => new("installerHomeServicesRestarting"),
        "shutdown" => new("installerHomeRuntimeShuttingDown"),
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    };

    public static RowCheckState Preparing() => new("installerHomeServicesPreparing");

    // The toggle being pressed is itself the canonical confirmation: the
    // written record is accepted only on this very press, and the row's own
    // refresh proves it took even when the control drew nothing (tui.SPEC.md §5).
    public static RowCheckState SavingLoginStart() => new("installerHomeAutostartSaving");

    // The local runtime's cheap answer as one row STATUS: a fact it reports in
    // its own words — the host could not run it, or it stopped on purpose — wins
    // over the generic pair, because "not running" reads as a broken install
    // rather than a choice (tui.SPEC.md §6). Null is the generic answer.
    //
    // Only while the client has no running product of its own: the moment both
    // read "running", neither leads, and the panel shows a pair that cannot
    // agree — a crashed backend whose client kept working is exactly that.
    public static string? LocalRuntimeStatus(JsonElement runtime)
    {
        // An unregistered runtime gives null, which is the generic answer, before any other field
        // is read.
        if (!RuntimeStartupPresentation.Registered(runtime)) return null;

        // Checked before operationState, so a host failure code outranks failed, starting and
        // stopping.
        if (MaintenancePresentation.Text(runtime, "hostFailureCode").Length > 0)
            return "installerRuntimeStartupHostFailed";

        // Each operation state returns before the flags are read. Only an unrecognised or empty
        // state falls through to them.
        switch (MaintenancePresentation.Text(runtime, "operationState"))
        {
            case "failed": return "installerRuntimeStartupRecovery";
            case "starting": return "installerHomeServicesStarting";
            case "stopping": return "installerHomeServicesStopping";
            default:
                // Intentionally stopped and not running reads as shut down. If it is still
                // running, the same flag is handled below instead.
                if (RuntimeStartupPresentation.Flag(runtime, "intentionalStop") &&
                    !RuntimeStartupPresentation.Flag(runtime, "runtimeRunning"))
                    return "installerHomeRuntimeShutDown";
                break;
        }

        // Reaching here with intentionalStop set means runtimeRunning was also set, because the
        // stopped case already returned above.
        if (RuntimeStartupPresentation.Flag(runtime, "intentionalStop"))
            return "installerServicesIntentionallyStopped";

        // Running with nothing else to report is the generic answer.
        return RuntimeStartupPresentation.Flag(runtime, "runtimeRunning")
            ? null
            : "installerRuntimeStartupNotRunning";
    }

    // How one row's answer reads in its panel. A dispatched runtime that is
    // reachable lists the modules it has asked the library for (see
    // SessionModuleNames); none of them running is the difference between a
    // healthy path and a dead path, and the install failure that produced
    // panels has to be recognisable without opening Diagnostics. The list is
    // truncated rather than grown without bound, because an asynchronous
    // forwarder with nothing of its own to own would echo every one.
    public static string ModulesNotRunning(Func<string, string> text, IReadOnlyList<string> names)
    {
        // At most three names are joined. With five names, the first three are shown and 5 fills
        // the second placeholder. An empty list gives an empty join under the short key.
        var shown = string.Join(text("installerHomeModuleSeparator"), names.Take(3));
        return names.Count <= 3
            ? string.Format(text("installerHomeModulesNotRunning"), shown)
            : string.Format(text("installerHomeModulesNotRunningMore"), shown, names.Count);
    }

    // The rows a sweep reads, in the runtime's dispatch order. Host, Client,
    // Maintenance and every dispatch target alike — missing credentials stop
    // only the row being checked (installer.SPEC.md §4.1) — but one where no
    // refresh can ever reach its host is left out: migration is explicit, and
    // reading it would contradict its own skip.
    public static readonly TimeSpan RowDeadline = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Filtered and copied once, so the row count and dispatch order stay fixed for the whole sweep
    /// even if entries is lazy.
    /// </summary>
    public static IReadOnlyList<EnvironmentEntry> SweepRows(IEnumerable<EnvironmentEntry> entries) =>
        entries.Where(EnvironmentCatalog.RefreshableWithoutCredentials).ToArray();
}
