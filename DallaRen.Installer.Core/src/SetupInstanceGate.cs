using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DallaRen.Installer;

/// Makes the setup window single-instance, across sessions and elevation (SETUP-18):
/// the first instance owns the mutex and listens for activation, a later one raises
/// the event and exits instead of opening a second elevated window. The names carry
/// the Local namespace so they cannot be squatted machine-wide.
public sealed partial class SetupInstanceGate : IDisposable
{
    readonly Mutex? mutex;
    readonly EventWaitHandle? activate;
    readonly string activateName;
    RegisteredWaitHandle? registration;

    public const string MutexName = @"Local\DallaRen.Setup.Window";
    public const string ActivateName = @"Local\DallaRen.Setup.Activate";

    SetupInstanceGate(bool first, Mutex? mutex, EventWaitHandle? activate, string activateName)
    { IsFirst = first; this.mutex = mutex; this.activate = activate; this.activateName = activateName; }

    public bool IsFirst { get; }

    public static SetupInstanceGate Enter(
        string mutexName = MutexName, string activateName = ActivateName,
        SecurityIdentifier? user = null)
    {
        // Off Windows every caller is first and has no event, so there is no single-instance guard
        // and OnActivation returns false.
        if (!OperatingSystem.IsWindows())
            return new SetupInstanceGate(true, null, null, activateName);
        return EnterWindows(mutexName, activateName, user);
    }

    /// The objects grant the user (the current one unless given) full access, so an elevated
    /// and a plain launch of the same user meet the same mutex and event.
    [SupportedOSPlatform("windows")]
    static SetupInstanceGate EnterWindows(string mutexName, string activateName, SecurityIdentifier? user)
    {
        user ??= WindowsIdentity.GetCurrent().User!;
        var mutexSecurity = new MutexSecurity();
        mutexSecurity.AddAccessRule(new MutexAccessRule(user, MutexRights.FullControl, AccessControlType.Allow));
        var mutex = MutexAcl.Create(true, mutexName, out var created, mutexSecurity);
        if (!created)
        {
            mutex.Dispose();
            return new SetupInstanceGate(false, null, null, activateName);
        }
        var eventSecurity = new EventWaitHandleSecurity();
        eventSecurity.AddAccessRule(new EventWaitHandleAccessRule(user, EventWaitHandleRights.FullControl, AccessControlType.Allow));
        var activate = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, activateName, out _, eventSecurity);
        return new SetupInstanceGate(true, mutex, activate, activateName);
    }

    /// Runs each time a later launch asks this window to surface. Does nothing on the
    /// second instance, which has no activation event to wait on.
    public bool OnActivation(Action callback)
    {
        // Registers at most once, so a second call returns false and the callback is not doubled.
        if (!IsFirst || activate is null || registration is not null) return false;
        // An infinite timeout with repeated execution runs the callback on a pool thread every
        // time the event is set, not just the first time.
        registration = ThreadPool.RegisterWaitForSingleObject(
            activate, (_, timedOut) => { if (!timedOut) callback(); },
            null, -1, executeOnlyOnce: false);
        return true;
    }

    /// Raised by the second instance to bring the running window forward.
    public bool SignalFirst()
    {
        if (IsFirst || !OperatingSystem.IsWindows()) return false;
        return SignalWindows();
    }

    [SupportedOSPlatform("windows")]
    bool SignalWindows()
    {
        try
        {
            // False when no first instance has created the event, for example because it has
            // already exited.
            if (!EventWaitHandle.TryOpenExisting(activateName, out var handle)) return false;
            using (handle) return handle.Set();
        }
        catch (Exception e) when (e is UnauthorizedAccessException
            or WaitHandleCannotBeOpenedException or IOException)
        { return false; }
    }

    public void Dispose()
    {
        // Unregister before closing the event, so the registered wait is removed before its handle
        // goes away.
        registration?.Unregister(null);
        registration = null;
        activate?.Dispose();
        mutex?.Dispose();
    }
}
