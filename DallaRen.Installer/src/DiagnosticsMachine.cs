using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;

namespace DallaRen.Installer;

// The page's host effects, named so a test can replace them without touching the real user's
// desktop or logs.
internal class DiagnosticsMachine
{
    /// <summary>
    /// Returns an HRESULT, where 0 means success. On success the returned buffer is allocated with
    /// CoTaskMem and the caller must free it.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid folder, uint flags, nint token, out nint path);

    // FOLDERID_Downloads, else the desktop, else the diagnostics exports folder.
    public virtual string DownloadsDirectory()
    {
        Guid folder = new("374DE290-123F-4565-9164-39C4925E467B");
        // The buffer is freed in the finally even when the string is empty or the folder no longer
        // exists, so no fallback leaks it.
        if (SHGetKnownFolderPath(ref folder, 0, 0, out nint path) == 0)
        {
            try
            {
                string? known = Marshal.PtrToStringUni(path);
                if (known is { Length: > 0 } && Directory.Exists(known)) return known;
            }
            finally { Marshal.FreeCoTaskMem(path); }
        }

        // GetFolderPath gives an empty string when the folder is unavailable, hence the length
        // check before Directory.Exists.
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        return desktop.Length > 0 && Directory.Exists(desktop)
            ? desktop
            : Path.Combine(DiagnosticJournal.DiagnosticsDirectory, "exports");
    }

    /// <summary>
    /// A null or missing executable yields null rather than a client, so callers must handle null.
    /// </summary>
    public virtual CoordinatorClient? Coordinator(string executable) =>
        executable is not null && File.Exists(executable) ? new CoordinatorClient(executable) : null;

    public virtual DiagnosticRoots Roots() => DiagnosticRoots.Current;

    public virtual IDiagnosticSystemProbe Probe() => new WindowsDiagnosticProbe();

    public virtual Func<NativeInstallationSnapshot>? NativeReader() => InstallationCatalog.Read;

    // Best-effort cleanup of an empty placeholder; keeps whatever else the page wrote.
    public virtual void RemovePlaceholder(string path)
    {
        try
        {
            // Only a zero-length file is deleted, so a placeholder the page has since filled
            // survives. A file in use or denied is left in place.
            if (File.Exists(path) && new FileInfo(path).Length == 0) File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public virtual void OpenLogFolder()
    {
        try
        {
            string directory = DiagnosticJournal.DiagnosticsDirectory;
            Directory.CreateDirectory(directory);
            // The shell itself, never a URL navigation in the page.
            using Process? shell = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
            {
                // ArgumentList passes the directory as one argument, so spaces in the path cannot
                // split it.
                ArgumentList = { directory },
                UseShellExecute = false // never Process.Start(file/url) in this process
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
    }

    // Selects the written artifact in its folder, straight through the shell.
    public virtual void ShowInFolder(string path) => Task.Run(() =>
    {
        // Runs on the thread pool and is not awaited, so the caller returns before explorer starts
        // and never sees its failures.
        try
        {
            using Process? shell = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                $"/select,\"{path}\"") { UseShellExecute = false });
        }
        catch (Exception e) when (e is IOException or System.ComponentModel.Win32Exception) { }
    });

    public virtual void Copy(string value)
    {
        try
        {
            DataPackage package = new();
            package.SetText(value);
            Clipboard.SetContent(package);
            // Flush keeps the text on the clipboard after this process exits.
            Clipboard.Flush();
        }
        catch (COMException) { } // another clipboard owner; nothing to recover here
    }
}

// What a test gets in place of the machine: it stands in for every host effect above and counts calls.
internal sealed class PreviewDiagnosticsMachine : DiagnosticsMachine
{
    /// <summary>
    /// Interlocked keeps the count exact when overrides are called from pool threads.
    /// </summary>
    private int calls;
    public int Calls => Volatile.Read(ref calls);
    private void Count() => Interlocked.Increment(ref calls);
    /// <summary>
    /// Preview results are empty strings and nulls, so code driven by the preview must tolerate
    /// both.
    /// </summary>
    public override string DownloadsDirectory() { Count(); return ""; }
    public override CoordinatorClient? Coordinator(string executable) { Count(); return null; }
    public override DiagnosticRoots Roots() { Count(); return new DiagnosticRoots("", "", ""); }
    public override IDiagnosticSystemProbe Probe() { Count(); return null!; }
    public override Func<NativeInstallationSnapshot>? NativeReader() { Count(); return null; }
    public override void RemovePlaceholder(string path) => Count();
    public override void OpenLogFolder() => Count();
    public override void ShowInFolder(string path) => Count();
    public override void Copy(string value) => Count();
}
