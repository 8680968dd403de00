/*
 * Returns a per-user installation id, a GUID in 32-hex-digit "N" form kept in the Maintenance
 * folder under LocalApplicationData, created on first use and reused afterwards. The lock
 * serializes callers within one process, and stored text that is not a valid "N" GUID after
 * trimming raises INSTALLATION_ID_CORRUPT rather than being replaced.
 */
namespace DallaRen.Installer;


public static class ReleaseSelectionIdentity
{
    private static readonly object Gate = new();

    public static string Get()
    {
        lock (Gate)
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DallaRen", "Maintenance");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "installation-id");
            if (File.Exists(path)) {
                var existing = File.ReadAllText(path).Trim();
                if (Guid.TryParseExact(existing, "N", out _)) {
                    return existing;
                }
                throw new IOException("INSTALLATION_ID_CORRUPT");
            }
            var created = Guid.NewGuid().ToString("N");
            // CreateNew throws IOException if another process created the file meanwhile, so an
            // existing id is not overwritten; Flush(true) reaches disk before returning.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(stream);
            writer.Write(created);
            writer.Flush();
            stream.Flush(true);
            return created;
        }
    }
}
