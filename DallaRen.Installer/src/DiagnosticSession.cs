using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DallaRen.Installer;

/// <summary>Diagnostic session lifecycle for the process.</summary>
internal static class DiagnosticSession
{
    private static int started, ended;
    private static int? exitCode;

    public static void Start(
        string process,
        IEnumerable<string> arguments,
        string channel = "",
        string tier = "")
    {
        // Only the first call proceeds; later calls return before subscribing handlers again, so
        // events are never written twice.
        if (Interlocked.Exchange(ref started, 1) != 0)
        {
            return;
        }
        DiagnosticJournal.Start(process);
        DiagnosticJournal.Write(new SessionStartEvent(
            process, ReleaseVersion.Installer, ReleaseVersion.MaintenanceRevision,
            ReleaseVersion.Revision("bundle"), ReleaseVersion.DeliveryType(null), tier, channel,
            CultureInfo.CurrentUICulture.Name, OsBuild(), Elevated(),
            DiagnosticArgument.Of(arguments)));
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        { if (e.ExceptionObject is Exception ex) { Unhandled("domain", ex); } };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            DiagnosticJournal.Write(UnhandledErrorEvent.From("task", e.Exception));
        };
        // Prefers a code passed to SetExitCode, falling back to Environment.ExitCode when none was
        // set.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        { End(exitCode ?? Environment.ExitCode); };
        // Pruning is deferred ten seconds and not awaited, keeping it off the startup path.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(10));
            DiagnosticJournal.Prune();
        });
    }

    /// <summary>Capture a fatal exception and synchronously persist its identity.</summary>
    public static void Unhandled(string source, Exception error)
    {
        DiagnosticJournal.Write(UnhandledErrorEvent.From(source, error));
        // The wait is capped at one second so a crashing process is not held up indefinitely.
        DiagnosticJournal.FlushAsync(TimeSpan.FromSeconds(1)).Wait(TimeSpan.FromSeconds(1));
    }

    /// <summary>Capture the final exit code reported when the session ends.</summary>
    public static void SetExitCode(int code)
    {
        exitCode = code;
    }

    /// <summary>
    /// Draining runs before the guard, so it happens on every call, including before Start and
    /// after the session has ended.
    /// </summary>
    public static void End(int? code)
    {
        // Flush any pending diagnostic bundle before the session is closed.
        DiagnosticBundle.DrainPending(TimeSpan.FromSeconds(2));
        // A process that never started does not stop, and must not close a journal it never wrote.
        if (Volatile.Read(ref started) == 0 || Interlocked.Exchange(ref ended, 1) != 0)
        {
            return;
        }
        DiagnosticJournal.Write(new SessionEndEvent(code, DiagnosticJournal.UptimeMs, DiagnosticJournal.Dropped));
        DiagnosticJournal.FlushAsync(TimeSpan.FromSeconds(1)).Wait(TimeSpan.FromSeconds(1));
    }

    private static string OsBuild()
    {
        Version v = Environment.OSVersion.Version;
        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // UBR is the update revision.
            if (k?.GetValue("UBR") is int ubr)
            {
                // For example, version 10.0.19045 with UBR 3803 gives "10.0.19045.3803".
                return $"{v.Major}.{v.Minor}.{v.Build}.{ubr}";
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Fall back to the version without the update revision.
        }
        return $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>Whether this process holds an elevated token.</summary>
    private static bool Elevated()
    {
        try
        {
            return AppLauncher.IsElevated(Environment.ProcessId);
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception or UnauthorizedAccessException)
        {
            // An elevation check that fails is reported as not elevated rather than aborting
            // Start.
            return false;
        }
    }

}
