/*
 * Keeps the chosen channel and offline directory in a per-user JSON file and merges it with
 * command-line options. Resolve lets explicit source arguments rewrite the file and otherwise
 * applies the saved values; SaveChannel changes only the channel. Reads feed saved values back
 * through SetupLaunchOptions.Parse and report format failures as InvalidDataException, and writes
 * replace the file through a flushed temporary.
 */
using System.Text.Json;

namespace DallaRen.Installer;

// A small durable preference makes channel choice sticky without adding a hidden trust dependency.
// Offline source remains bound to the original media; explicit recovery arguments still win.
public static class SetupSourcePreferences
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DallaRen",
        "Maintenance",
        "installation-source.json");

    public static SetupLaunchOptions Resolve(IEnumerable<string> arguments, string path)
    {
        var supplied = arguments.ToArray();
        var cli = SetupLaunchOptions.Parse(supplied);
        // Either source argument rewrites both saved values from the parsed options, so
        // `--setup-channel=stable` alone also stores whatever offline directory Parse produced
        // without that argument.
        if (supplied.Any(a => a.StartsWith("--setup-channel=", StringComparison.Ordinal) ||
            a.StartsWith("--setup-offline-directory=", StringComparison.Ordinal)))
        {
            Write(path, cli.Channel, cli.OfflineDirectory);
            return cli;
        }
        if (!File.Exists(path)) return cli;
        var saved = Read(path);
        // Saved values replace only Channel and OfflineDirectory; every other parsed option is
        // kept, and a damaged file throws here.
        return cli with { Channel = saved.Channel, OfflineDirectory = saved.OfflineDirectory };
    }

    public static SetupLaunchOptions SaveChannel(SetupLaunchOptions current, string channel, string path)
    {
        if (!ReleaseTierPolicy.IsChannel(channel)) throw new ArgumentException("installerInvalidOptions");
        // An existing file's offline directory is kept, so changing the channel does not rebind
        // the offline source.
        Write(path, channel, File.Exists(path) ? Read(path).OfflineDirectory : current.OfflineDirectory);
        return current with { Channel = channel };
    }

    /// <summary>
    /// The saved channel, or "" when none should steer setup: a preference left after everything
    /// was removed no longer speaks for this machine, and a damaged one must not stop setup.
    /// </summary>
    public static string RememberedChannel(string path, bool installed)
    {
        if (!installed || !File.Exists(path)) return "";
        try { return Read(path).Channel; }
        catch (Exception error) when (IsStartupError(error)) { return ""; }
    }

    private static SetupLaunchOptions Read(string path)
    {
        try
        {
            var source = JsonSerializer.Deserialize<Source>(File.ReadAllText(path))
                ?? throw new InvalidDataException("INSTALLATION_SOURCE_INVALID");
            if (source.SchemaVersion != 1) throw new InvalidDataException("INSTALLATION_SOURCE_INVALID");
            // Rebuilding argument strings puts the saved values through the same parser as the
            // command line.
            return SetupLaunchOptions.Parse(
                ["--setup-channel=" + source.Channel,
                 "--setup-offline-directory=" + source.OfflineDirectory]);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException)
        {
            throw new InvalidDataException("INSTALLATION_SOURCE_INVALID", exception);
        }
    }

    private static void Write(string path, string channel, string offlineDirectory)
    {
        WriteDurably(path, channel, offlineDirectory);
    }

    public static void WriteDurably(
        string path, string channel, string offlineDirectory,
        Func<string, FileStream>? create = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A unique name beside the target keeps the final move inside the same directory and keeps
        // separate writers off each other's temporaries.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var stream = create?.Invoke(temporary)
                ?? new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using (stream)
            {
                JsonSerializer.Serialize(
                    stream, new Source(1, channel, offlineDirectory));
                // Flush(true) pushes the bytes to disk before the move replaces the target.
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move the temporary no longer exists, so this only cleans up after
            // a failed write or move.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static bool IsStartupError(Exception error) =>
        error is ArgumentException or IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException;

    /// <summary>
    /// Only a damaged preference file earns a notice; other startup errors get null.
    /// </summary>
    public static string? StartupNoticeKey(Exception error) =>
        error is InvalidDataException ? "installerSourceDamaged" : null;

    private sealed record Source(int SchemaVersion, string Channel, string OfflineDirectory);
}
