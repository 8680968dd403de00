// Stand-in for the WiX Burn engine API (the host that loads the bootstrapper application), written from
// this project's callers; it installs nothing. StandInEngine keeps bundle variables and a package list in
// memory, raises the application's events synchronously on the calling thread and records what was asked.
using System.Collections.Concurrent;

namespace WixToolset.BootstrapperApplicationApi;

/// <summary>What the application may ask of the engine.</summary>
public interface IEngine
{
    string GetVariableString(string name);
    string GetVariableVersion(string name);
    void SetVariableString(string name, string value, bool formatted);
    void SetVariableNumeric(string name, long value);
    void Detect(nint hwndParent);
    void Plan(LaunchAction action, BundleScope scope);
    void Apply(nint hwndParent);
    void Log(LogLevel level, string message);
    void CloseSplashScreen();
    void Quit(int exitCode);
}

/// <summary>A package of the bundle and the state detection reports for it.</summary>
public sealed record StandInPackage(string Id, PackageState State);

/// <summary>A related bundle; a forward-compatible one is offered to the application first.</summary>
public sealed record StandInRelatedBundle(string Id, RelationType Relation, string Version, bool ForwardCompatible = false);

/// <summary>One package as the last plan left it, after the application's answers.</summary>
public sealed record StandInPlannedPackage(string Id, RequestState Requested, BOOTSTRAPPER_CACHE_TYPE CacheType,
    BOOTSTRAPPER_MSI_FILE_VERSIONING FileVersioning, ActionState Execute, ActionState Rollback);

/// <summary>One related bundle as the last plan left it; IgnoreBundle is null unless it was forward-compatible.</summary>
public sealed record StandInPlannedRelatedBundle(string Id, RelatedBundlePlanType Type, RequestState State,
    RequestState RestoreState, bool? IgnoreBundle);

/// <summary>
/// An in-memory engine. Detect reports <see cref="RelatedBundles"/> and <see cref="Packages"/>; Plan asks the
/// application about each and records the outcome; Apply walks the plan (elevate, cache, execute, and a
/// rollback pass after a failure or cancel) without touching the machine. A cancel answer anywhere ends the
/// phase with ERROR_INSTALL_USEREXIT (0x80070642).
/// </summary>
public sealed class StandInEngine : IEngine
{
    private const int UserExit = unchecked((int)0x80070642);
    private readonly object gate = new();
    private readonly List<(LogLevel Level, string Message)> log = [];
    private readonly ManualResetEventSlim quit = new();
    private StandInPlannedPackage[] plannedPackages = [];
    private StandInPlannedRelatedBundle[] plannedRelatedBundles = [];
    private string[] executedPackages = [];
    private int? exitCode;

    /// <summary>Bundle variables; WixBundleVersion (1.0.0.0) and WixBundleLog (empty) are always set.</summary>
    public IDictionary<string, string> Variables { get; } = new ConcurrentDictionary<string, string>(
        [new("WixBundleVersion", "1.0.0.0"), new("WixBundleLog", "")], StringComparer.Ordinal);
    public List<StandInPackage> Packages { get; } = [];
    public List<StandInRelatedBundle> RelatedBundles { get; } = [];

    /// <summary>The status DetectComplete reports; negative fails detection.</summary>
    public int DetectStatus { get; set; }
    /// <summary>
    /// Negative makes Apply fail with this HRESULT: Error is raised for the first package to execute (or with
    /// an empty package id when none executes), then the rollback pass and ApplyComplete with this status,
    /// or with 0x80070642 when the application answers the error with <see cref="Result.Cancel"/>.
    /// </summary>
    public int ApplyStatus { get; set; }
    /// <summary>Non-empty raises ExecuteFilesInUse for the first package to execute.</summary>
    public List<string> FilesInUse { get; } = [];
    /// <summary>The restart a successful apply reports.</summary>
    public ApplyRestart ApplyRestart { get; set; }

    public LaunchAction? PlannedAction { get; private set; }
    public IReadOnlyList<StandInPlannedPackage> PlannedPackages { get { lock (gate) return plannedPackages; } }
    public IReadOnlyDictionary<string, RequestState> PlannedStates =>
        PlannedPackages.ToDictionary(package => package.Id, package => package.Requested, StringComparer.Ordinal);
    public IReadOnlyList<StandInPlannedRelatedBundle> PlannedRelatedBundles { get { lock (gate) return plannedRelatedBundles; } }
    /// <summary>Packages whose forward execution began in the last apply, in order.</summary>
    public IReadOnlyList<string> ExecutedPackages { get { lock (gate) return executedPackages; } }
    /// <summary>The application's answer to the last ApplyComplete.</summary>
    public BOOTSTRAPPER_APPLYCOMPLETE_ACTION? ApplyCompleteAction { get; private set; }
    public IReadOnlyList<(LogLevel Level, string Message)> LogLines { get { lock (gate) return log.ToArray(); } }
    public bool SplashScreenClosed { get; private set; }
    /// <summary>The first exit code given to Quit; later calls are ignored, as the engine is already leaving.</summary>
    public int? ExitCode { get { lock (gate) return exitCode; } }

    internal BootstrapperApplication? Application { get; set; }
    /// <summary>Set by the host while the application runs, so a Quit can end the run.</summary>
    internal Action? Quitting { get; set; }

    public bool WaitForQuit(TimeSpan timeout) => quit.Wait(timeout);

    public string GetVariableString(string name) =>
        Variables.TryGetValue(name, out var value) ? value
            : throw new KeyNotFoundException($"The bundle variable '{name}' is not set.");

    public string GetVariableVersion(string name) => GetVariableString(name);

    public void SetVariableString(string name, string value, bool formatted) => Variables[name] = value;

    public void SetVariableNumeric(string name, long value) =>
        Variables[name] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public void Detect(nint hwndParent)
    {
        var app = Application;
        foreach (var bundle in RelatedBundles.ToArray())
            app?.Raise(new DetectRelatedBundleEventArgs(bundle.Relation, bundle.Version));
        foreach (var package in Packages.ToArray())
            app?.Raise(new DetectPackageCompleteEventArgs(package.Id, package.State));
        app?.Raise(new DetectCompleteEventArgs(DetectStatus));
    }

    /// <summary>
    /// Default requests follow the action (Install/Modify: Present, Uninstall: Absent, Repair: Repair);
    /// the execute action follows the request and the detected state. An upgrade-related bundle defaults to
    /// an Upgrade plan that removes it. A cancelled plan keeps no packages.
    /// </summary>
    public void Plan(LaunchAction action, BundleScope scope)
    {
        var app = Application;
        PlannedAction = action;
        var related = new List<StandInPlannedRelatedBundle>();
        foreach (var bundle in RelatedBundles.ToArray())
        {
            bool? ignore = null;
            if (bundle.ForwardCompatible)
            {
                var forward = new PlanForwardCompatibleBundleEventArgs(false);
                app?.Raise(forward);
                ignore = forward.IgnoreBundle;
            }
            var type = new PlanRelatedBundleTypeEventArgs(
                bundle.Relation == RelationType.Upgrade ? RelatedBundlePlanType.Upgrade : RelatedBundlePlanType.None);
            app?.Raise(type);
            var state = new PlanRelatedBundleEventArgs(
                type.Type == RelatedBundlePlanType.Upgrade ? RequestState.Absent : RequestState.None);
            app?.Raise(state);
            var restore = new PlanRestoreRelatedBundleEventArgs(RequestState.None);
            app?.Raise(restore);
            related.Add(new(bundle.Id, type.Type, state.State, restore.State, ignore));
        }
        var planned = new List<StandInPlannedPackage>();
        var status = 0;
        foreach (var package in Packages.ToArray())
        {
            var begin = new PlanPackageBeginEventArgs(package.Id, action switch
            {
                LaunchAction.Install or LaunchAction.Modify => RequestState.Present,
                LaunchAction.Uninstall => RequestState.Absent,
                LaunchAction.Repair => RequestState.Repair,
                _ => RequestState.None
            }, BOOTSTRAPPER_CACHE_TYPE.Keep);
            app?.Raise(begin);
            if (begin.Cancel)
            {
                status = UserExit;
                planned.Clear();
                break;
            }
            var msi = new PlanMsiPackageEventArgs(package.Id, BOOTSTRAPPER_MSI_FILE_VERSIONING.Version);
            app?.Raise(msi);
            var present = package.State == PackageState.Present;
            var execute = begin.State switch
            {
                RequestState.Present when !present => ActionState.Install,
                RequestState.Absent when present => ActionState.Uninstall,
                RequestState.Repair => present ? ActionState.Repair : ActionState.Install,
                _ => ActionState.None
            };
            var rollback = execute switch
            {
                ActionState.Install => ActionState.Uninstall,
                ActionState.Uninstall => ActionState.Install,
                _ => ActionState.None
            };
            planned.Add(new(package.Id, begin.State, begin.CacheType, msi.FileVersioning, execute, rollback));
        }
        lock (gate)
        {
            plannedPackages = planned.ToArray();
            plannedRelatedBundles = related.ToArray();
        }
        foreach (var package in planned)
            app?.Raise(new PlannedPackageEventArgs(package.Id, package.Execute, package.Rollback));
        app?.Raise(new PlanCompleteEventArgs(status));
    }

    /// <summary>
    /// Walks the last plan: ElevateBegin/Complete, then CacheAcquireResolving/Progress for packages that
    /// install, repair or only cache, then ExecutePackageBegin/ExecuteProgress for packages with an execute
    /// action, and ApplyComplete. Installs nothing and leaves <see cref="Packages"/> as they are.
    /// </summary>
    public void Apply(nint hwndParent)
    {
        var app = Application;
        var plan = PlannedPackages;
        var executed = new List<string>();
        var elevate = new ElevateBeginEventArgs();
        app?.Raise(elevate);
        var status = elevate.Cancel ? UserExit : 0;
        app?.Raise(new ElevateCompleteEventArgs(status));
        var cache = plan.Where(package =>
            package.Execute is ActionState.Install or ActionState.Repair || package.Requested == RequestState.Cache).ToArray();
        for (var i = 0; status == 0 && i < cache.Length; i++)
        {
            app?.Raise(new CacheAcquireResolvingEventArgs(cache[i].Id, "", true));
            var progress = new CacheAcquireProgressEventArgs(cache[i].Id, cache[i].Id, 1, 1, (i + 1) * 100 / cache.Length);
            app?.Raise(progress);
            if (progress.Cancel) status = UserExit;
        }
        var execute = plan.Where(package => package.Execute != ActionState.None).ToArray();
        for (var i = 0; status == 0 && i < execute.Length; i++)
        {
            var begin = new ExecutePackageBeginEventArgs(true);
            app?.Raise(begin);
            if (begin.Cancel)
            {
                status = UserExit;
                break;
            }
            executed.Add(execute[i].Id);
            if (i == 0 && FilesInUse.Count > 0)
            {
                var inUse = new ExecuteFilesInUseEventArgs(FilesInUse.ToList());
                app?.Raise(inUse);
                if (inUse.Result == Result.Cancel)
                {
                    status = UserExit;
                    break;
                }
            }
            if (ApplyStatus < 0)
            {
                status = RaiseError(app, execute[i].Id);
                break;
            }
            var progress = new ExecuteProgressEventArgs((i + 1) * 100 / execute.Length);
            app?.Raise(progress);
            if (progress.Cancel) status = UserExit;
        }
        if (status == 0 && ApplyStatus < 0) status = RaiseError(app, "");
        if (status < 0)
        {
            for (var i = executed.Count - 1; i >= 0; i--)
                app?.Raise(new ExecutePackageBeginEventArgs(false));
        }
        lock (gate) executedPackages = executed.ToArray();
        var restart = status < 0 ? ApplyRestart.None : ApplyRestart;
        var complete = new ApplyCompleteEventArgs(status, restart,
            restart == ApplyRestart.None ? BOOTSTRAPPER_APPLYCOMPLETE_ACTION.None : BOOTSTRAPPER_APPLYCOMPLETE_ACTION.Restart);
        app?.Raise(complete);
        ApplyCompleteAction = complete.Action;
    }

    /// <summary>Reports <see cref="ApplyStatus"/>; a Win32 HRESULT (0x8007xxxx) is reported by its Win32 code.</summary>
    private int RaiseError(BootstrapperApplication? app, string packageId)
    {
        var status = ApplyStatus;
        var code = (uint)status >> 16 == 0x8007 ? status & 0xFFFF : status;
        var error = new ErrorEventArgs(packageId, code, $"Stand-in engine: apply failed with 0x{status:X8}.");
        app?.Raise(error);
        return error.Result == Result.Cancel ? UserExit : status;
    }

    /// <summary>Records the line, and appends it to the WixBundleLog file when one is set (/log f).</summary>
    public void Log(LogLevel level, string message)
    {
        lock (gate)
        {
            log.Add((level, message));
            if (Variables.TryGetValue("WixBundleLog", out var path) && path.Length > 0)
            {
                try
                {
                    File.AppendAllText(path, $"[{level}] {message}{Environment.NewLine}");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    public void CloseSplashScreen() => SplashScreenClosed = true;

    /// <summary>Records the exit code and, while the host runs the application, ends the run.</summary>
    public void Quit(int exitCode)
    {
        lock (gate)
        {
            if (this.exitCode is not null) return;
            this.exitCode = exitCode;
        }
        quit.Set();
        Quitting?.Invoke();
    }
}
