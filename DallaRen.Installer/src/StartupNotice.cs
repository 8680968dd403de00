/*
 * Two startup helpers share this file. StartupNotice shows a localized error message box for a
 * refusal key. SupersededDeliveries finds older registered bundles of the product's upgrade family
 * that the current installation has superseded. It removes them one at a time by launching each
 * bundle's cached setup with background removal arguments. After each run it re-reads the catalog,
 * the registry and the maintenance health to decide whether to continue. A static flag limits a
 * process to one retirement pass at a time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Windows.ApplicationModel.Resources;

namespace DallaRen.Installer;

/// <summary>
/// Shows a startup refusal as an error message box, with text from the localized resources.
/// </summary>
internal static class StartupNotice
{
    private const uint IconError = 0x00000010;
    private const uint SetForeground = 0x00010000;

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    /// <summary>
    /// Best effort: a failure to read the resources or to show the box is ignored.
    /// </summary>
    public static void Show(string key)
    {
        try
        {
            ResourceManager manager = new();
            ResourceContext context = manager.CreateResourceContext();
            // The resource language comes from the current UI culture after InstallerPolicy
            // normalization. Both the message and the title are read through this context.
            context.QualifierValues["Language"] = InstallerPolicy.NormalizeLanguage(CultureInfo.CurrentUICulture.Name);
            ResourceMap map = manager.MainResourceMap.GetSubtree("Resources");
            // A zero owner gives the box no parent window. The flags request the error icon and
            // bring the box to the foreground.
            MessageBoxW(0, map.GetValue(key, context).ValueAsString, map.GetValue("installerSetupTitle", context).ValueAsString, IconError | SetForeground);
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// Retires older registered bundles of this product's upgrade family that the current installation
/// has superseded, by running each one's cached setup in the background and checking the result.
/// </summary>
internal static class SupersededDeliveries
{
    /// <summary>
    /// 1 while a RetireAsync pass runs, 0 otherwise. It is set by compare-exchange and cleared in
    /// the finally block.
    /// </summary>
    private static int running;

    /// <summary>Lists the upgrade family's registered bundles whose cache still exists.</summary>
    private static System.Collections.Generic.List<RegisteredDelivery> Registered()
    {
        System.Collections.Generic.List<RegisteredDelivery> releases = new();
        // Reads the 64-bit registry view explicitly, so the uninstall entries seen do not depend
        // on the process bitness.
        using (Microsoft.Win32.RegistryKey hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
        using (Microsoft.Win32.RegistryKey? root = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
        {
            if (root is null)
                return releases;
            foreach (string name in root.GetSubKeyNames())
            using (Microsoft.Win32.RegistryKey? key = root.OpenSubKey(name))
            {
                string[]? codes = key?.GetValue("BundleUpgradeCode") as string[];
                // BundleUpgradeCode is read as a multi-string value. An entry qualifies when any
                // listed code matches the family code ignoring case; a missing or single-string
                // value skips it.
                if (codes is null || !codes.Contains("{7DE8BF2B-7797-4C2A-9B99-E07079BDA82D}", StringComparer.OrdinalIgnoreCase))
                    continue;
                string? cache = key!.GetValue("BundleCachePath") as string;
                // An entry is kept only if its cached setup file still exists and DisplayVersion
                // parses. The version is re-rendered, so "1.2.3" stays "1.2.3", while a missing
                // version drops the entry.
                if (cache is not null && File.Exists(cache) && Version.TryParse(key.GetValue("DisplayVersion") as string, out Version? version))
                    releases.Add(new RegisteredDelivery(name, version.ToString(), cache));
            }
        }
        return releases;
    }

    /// <summary>
    /// Names the dependents registered for one installed package revision; none where the
    /// dependency key is missing, of another version or unreadable.
    /// </summary>
    private static string[] PackageDependents(NativeComponent package)
    {
        // Uninstalled packages, product codes that are not GUIDs and empty revisions yield no
        // dependents without touching the registry.
        if (!package.Installed
            || !Guid.TryParse(package.ProductCode, out Guid product)
            || package.PackageRevision.Length == 0)
            return Array.Empty<string>();
        try
        {
            using Microsoft.Win32.RegistryKey hive = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using Microsoft.Win32.RegistryKey? identity = hive.OpenSubKey(
                @"Software\Classes\Installer\Dependencies\"
                + product.ToString("B").ToUpperInvariant() + "_v" + package.PackageRevision);
            // The key name is the upper-case braced product code plus "_v" and the revision, so
            // revision 5 opens a key ending in "_v5". Its Version value must also equal the
            // revision exactly.
            if (identity is null || identity.GetValue("Version") as string != package.PackageRevision)
                return Array.Empty<string>();
            using Microsoft.Win32.RegistryKey? dependents = identity.OpenSubKey("Dependents");
            return dependents?.GetSubKeyNames() ?? Array.Empty<string>();
        }
        catch (Exception exception)
            when (exception is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only I/O, access and security failures are absorbed as no dependents. Other
            // exceptions reach the caller.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Lists the stale registrations; none while the catalog reports an error or maintenance is unhealthy.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<RegisteredDelivery> Pending()
    {
        NativeInstallationSnapshot handoff = InstallationCatalog.Read();
        if (handoff.ErrorCode.Length > 0
            || !MaintenanceHealthReader.Read().Healthy)
            return Array.Empty<RegisteredDelivery>();
        // The same catalog snapshot that passed the checks above is the one handed to the
        // staleness rule.
        return NativeRegistrationRetention.Stale(Registered(), handoff, null, PackageDependents);
    }

    /// <summary>
    /// Removes each stale registration by running its cached bundle in the background, one run per
    /// process at a time. Stops at the first failure or inconsistent readback and returns the number
    /// retired so far.
    /// </summary>
    public static async Task<int> RetireAsync(CancellationToken token = default)
    {
        // If another pass is already running, this call returns 0 immediately instead of waiting.
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
            return 0;
        int retired = 0;
        try
        {
            InstallOptions options = new(InstallerPolicy.DefaultInstallFolder(), false, "en-US", false, false, "session");
            foreach (RegisteredDelivery delivery in Pending())
            {
                token.ThrowIfCancellationRequested();
                // Staleness is recomputed from fresh registry and catalog reads before each
                // bundle. A bundle removed or no longer stale after an earlier run in this pass is
                // skipped.
                if (!NativeRegistrationRetention.Stale(Registered(), InstallationCatalog.Read(), null, PackageDependents)
                    .Any(candidate => StringComparer.OrdinalIgnoreCase.Equals(candidate.BundleCode, delivery.BundleCode)))
                    continue;
                // The contract id is "retire-" plus the first 8 hex characters of a new GUID. It
                // names the journal entries and the log file of this one launch.
                string contract = "retire-" + Guid.NewGuid().ToString("N")[..8];
                string proof = Guid.NewGuid().ToString("N");
                string log = Path.Combine(Path.GetTempPath(), "DallaRen-Retire-" + contract + ".log");
                try
                {
                    // The snapshot taken before launch is compared with the one after exit to
                    // detect an installation identity change.
                    NativeInstallationSnapshot handoff = InstallationCatalog.Read();
                    using FileStream evidence = MaintenanceController.VerifyDelivery(delivery, null);
                    ProcessStartInfo start = new(delivery.CachePath) { UseShellExecute = true };
                    foreach (string argument in NativeSelectionPolicy.BackgroundArguments(InstallOperation.Remove, options))
                        start.ArgumentList.Add(argument);
                    // The full proof token goes to the child process, while the journal below
                    // records only its hash.
                    start.ArgumentList.Add("--setup-ready=" + proof);
                    start.ArgumentList.Add("/log");
                    start.ArgumentList.Add(log);
                    DiagnosticJournal.Write(new NativeLaunchEvent(
                        contract,
                        NativeLaunchKind.Retirement,
                        start.FileName,
                        null,
                        true,
                        DiagnosticArgument.Of(start.ArgumentList),
                        log,
                        DiagnosticHash.Of(proof)), (DiagnosticId)contract);
                    Stopwatch watch = Stopwatch.StartNew();
                    using Process process = Process.Start(start) ?? throw new IOException("NATIVE_START_FAILED");
                    // The verification stream stays open until the process has started and is
                    // released right after, not earlier.
                    evidence.Dispose();
                    // Cancellation here throws OperationCanceledException. The outer handler
                    // catches it, and the method returns the count retired so far.
                    await process.WaitForExitAsync(token);
                    DiagnosticJournal.Write(NativeExitEvent.Of(contract, NativeLaunchKind.Retirement, process.ExitCode, watch.ElapsedMilliseconds, log), (DiagnosticId)contract);
                    NativeInstallationSnapshot completed = InstallationCatalog.Read();
                    // Success is judged by readback, not the exit code, which is only journaled.
                    // The pass stops if the bundle is still registered, the catalog reports an
                    // error, the installation identity changed or maintenance is unhealthy.
                    if (MaintenanceController.DeliveryRegistered(delivery.BundleCode)
                        || completed.ErrorCode.Length > 0
                        || NativeWorkflowSession.InstallationIdentity(handoff) != NativeWorkflowSession.InstallationIdentity(completed)
                        || !MaintenanceHealthReader.Read().Healthy)
                        return retired;
                    DiagnosticJournal.Write(new UiActionEvent(
                        (DiagnosticWord)"retire-delivery-readback",
                        (DiagnosticWord)"maintenance",
                        UiActionResult.Success,
                        default,
                        default,
                        default,
                        default), (DiagnosticId)contract);
                    retired++;
                }
                catch (Exception exception) when (exception is InvalidDataException or IOException
                    or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    DiagnosticJournal.Write(UnhandledErrorEvent.From("retire-delivery", exception));
                    // The first failed launch ends the whole pass. Later pending bundles wait for
                    // the next call.
                    return retired;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // This runs on every exit path, including the early returns inside the loop, so a
            // later call can start a new pass.
            Volatile.Write(ref running, 0);
        }
        return retired;
    }
}
