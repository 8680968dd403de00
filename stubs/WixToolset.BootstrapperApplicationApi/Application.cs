// Stand-in for the WiX Burn engine API (the host that loads the bootstrapper application), written from
// this project's callers; it installs nothing. The host creates the application, runs it and shuts it down;
// the engine raises the application's events synchronously on the thread that called the engine.
namespace WixToolset.BootstrapperApplicationApi;

/// <summary>The three calls the host makes on an application, in this order.</summary>
public interface IBootstrapperApplication
{
    void OnCreate(CreateEventArgs args);
    void Run();
    void OnShutdown(ShutdownEventArgs args);
}

/// <summary>
/// Base of a managed bootstrapper application: it keeps the engine it was created with and exposes the
/// engine's callbacks as events.
/// </summary>
public abstract class BootstrapperApplication : IBootstrapperApplication
{
    /// <summary>Set by the base <see cref="OnCreate"/>, before anything else uses it.</summary>
    protected IEngine engine = null!;

    public event EventHandler<DetectRelatedBundleEventArgs>? DetectRelatedBundle;
    public event EventHandler<DetectPackageCompleteEventArgs>? DetectPackageComplete;
    public event EventHandler<DetectCompleteEventArgs>? DetectComplete;
    public event EventHandler<PlanForwardCompatibleBundleEventArgs>? PlanForwardCompatibleBundle;
    public event EventHandler<PlanRelatedBundleTypeEventArgs>? PlanRelatedBundleType;
    public event EventHandler<PlanRelatedBundleEventArgs>? PlanRelatedBundle;
    public event EventHandler<PlanRestoreRelatedBundleEventArgs>? PlanRestoreRelatedBundle;
    public event EventHandler<PlanPackageBeginEventArgs>? PlanPackageBegin;
    public event EventHandler<PlanMsiPackageEventArgs>? PlanMsiPackage;
    public event EventHandler<PlannedPackageEventArgs>? PlannedPackage;
    public event EventHandler<PlanCompleteEventArgs>? PlanComplete;
    public event EventHandler<ElevateBeginEventArgs>? ElevateBegin;
    public event EventHandler<ElevateCompleteEventArgs>? ElevateComplete;
    public event EventHandler<CacheAcquireResolvingEventArgs>? CacheAcquireResolving;
    public event EventHandler<CacheAcquireProgressEventArgs>? CacheAcquireProgress;
    public event EventHandler<ExecutePackageBeginEventArgs>? ExecutePackageBegin;
    public event EventHandler<ExecuteProgressEventArgs>? ExecuteProgress;
    public event EventHandler<ExecuteFilesInUseEventArgs>? ExecuteFilesInUse;
    public event EventHandler<ErrorEventArgs>? Error;
    public event EventHandler<ApplyCompleteEventArgs>? ApplyComplete;

    protected virtual void OnCreate(CreateEventArgs args) => engine = args.Engine;

    /// <summary>Runs the application until it is done; the host shuts it down when this returns.</summary>
    protected abstract void Run();

    protected virtual void OnShutdown(ShutdownEventArgs args)
    {
    }

    void IBootstrapperApplication.OnCreate(CreateEventArgs args) => OnCreate(args);
    void IBootstrapperApplication.Run() => Run();
    void IBootstrapperApplication.OnShutdown(ShutdownEventArgs args) => OnShutdown(args);

    // The engine's way in: each raises one event on the caller's thread; the engine then reads the answers.
    internal void Raise(DetectRelatedBundleEventArgs e) => DetectRelatedBundle?.Invoke(this, e);
    internal void Raise(DetectPackageCompleteEventArgs e) => DetectPackageComplete?.Invoke(this, e);
    internal void Raise(DetectCompleteEventArgs e) => DetectComplete?.Invoke(this, e);
    internal void Raise(PlanForwardCompatibleBundleEventArgs e) => PlanForwardCompatibleBundle?.Invoke(this, e);
    internal void Raise(PlanRelatedBundleTypeEventArgs e) => PlanRelatedBundleType?.Invoke(this, e);
    internal void Raise(PlanRelatedBundleEventArgs e) => PlanRelatedBundle?.Invoke(this, e);
    internal void Raise(PlanRestoreRelatedBundleEventArgs e) => PlanRestoreRelatedBundle?.Invoke(this, e);
    internal void Raise(PlanPackageBeginEventArgs e) => PlanPackageBegin?.Invoke(this, e);
    internal void Raise(PlanMsiPackageEventArgs e) => PlanMsiPackage?.Invoke(this, e);
    internal void Raise(PlannedPackageEventArgs e) => PlannedPackage?.Invoke(this, e);
    internal void Raise(PlanCompleteEventArgs e) => PlanComplete?.Invoke(this, e);
    internal void Raise(ElevateBeginEventArgs e) => ElevateBegin?.Invoke(this, e);
    internal void Raise(ElevateCompleteEventArgs e) => ElevateComplete?.Invoke(this, e);
    internal void Raise(CacheAcquireResolvingEventArgs e) => CacheAcquireResolving?.Invoke(this, e);
    internal void Raise(CacheAcquireProgressEventArgs e) => CacheAcquireProgress?.Invoke(this, e);
    internal void Raise(ExecutePackageBeginEventArgs e) => ExecutePackageBegin?.Invoke(this, e);
    internal void Raise(ExecuteProgressEventArgs e) => ExecuteProgress?.Invoke(this, e);
    internal void Raise(ExecuteFilesInUseEventArgs e) => ExecuteFilesInUse?.Invoke(this, e);
    internal void Raise(ErrorEventArgs e) => Error?.Invoke(this, e);
    internal void Raise(ApplyCompleteEventArgs e) => ApplyComplete?.Invoke(this, e);
}

/// <summary>The host: creates the application, runs it, shuts it down and reports the exit code given to Quit.</summary>
public static class ManagedBootstrapperApplication
{
    /// <summary>
    /// Runs the application as this process's bundle: the command comes from the process's arguments, the
    /// engine is a fresh <see cref="StandInEngine"/> whose WixBundleOriginalSource and
    /// WixBundleSourceProcessPath are this executable, and the exit code becomes the process's.
    /// </summary>
    public static int Run(IBootstrapperApplication application)
    {
        var engine = new StandInEngine();
        engine.Variables["WixBundleOriginalSource"] = Environment.ProcessPath ?? "";
        engine.Variables["WixBundleSourceProcessPath"] = Environment.ProcessPath ?? "";
        var exitCode = Run(application, engine, Environment.GetCommandLineArgs().Skip(1).ToArray());
        Environment.ExitCode = exitCode;
        return exitCode;
    }

    /// <summary>
    /// Runs <paramref name="application"/> on <paramref name="engine"/> with <paramref name="args"/> (no
    /// program name): OnCreate, Run, then OnShutdown once. A Quit while Run is running, from any thread,
    /// shuts the application down at once, which is how a UI or message loop learns to end. Returns the first
    /// exit code given to Quit, or 0 without one.
    /// </summary>
    public static int Run(IBootstrapperApplication application, StandInEngine engine, string[] args)
    {
        var command = BootstrapperCommand.Parse(args);
        if (command.LogPath is not null)
            engine.Variables["WixBundleLog"] = command.LogPath;
        engine.Application = application as BootstrapperApplication;
        var gate = new object();
        var shutDown = false;
        void Shutdown()
        {
            // The lock makes a second caller wait until the first shutdown has finished.
            lock (gate)
            {
                if (shutDown) return;
                shutDown = true;
                application.OnShutdown(new ShutdownEventArgs());
            }
        }
        application.OnCreate(new CreateEventArgs(engine, command));
        engine.Quitting = Shutdown;
        try
        {
            application.Run();
        }
        finally
        {
            engine.Quitting = null;
            Shutdown();
        }
        return engine.ExitCode ?? 0;
    }
}
