/*
 * Supplies the running installer's version strings from its own assembly metadata, and looks up
 * component versions, revisions and the delivery type in native-packages.json. The catalog is
 * either the copy beside the executable, read once and cached through Lazy, or the file in a given
 * directory, read on every call. Each lookup parses the catalog afresh and returns its fallback on
 * a caught I/O, access, JSON or wrong-value-kind failure.
 */
namespace DallaRen.Installer;

using System.Reflection;
using System.Text.Json;

// The running build's identity, for display, and the component versions
// recorded in the packaged catalog.
public static class ReleaseVersion
{
    private static readonly Lazy<string> packagedCatalog = new(() => File.ReadAllText(
        Path.Combine(AppContext.BaseDirectory, "native-packages.json")));

    private static string ReadCatalog(string? directory) => directory is null
        ? packagedCatalog.Value
        : File.ReadAllText(Path.Combine(directory, "native-packages.json"));

    public static string Installer
    {
        get
        {
            var info = typeof(ReleaseVersion).Assembly
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
            // Falls back to 0.1.0 when the assembly has no informational version attribute.
            return info?.InformationalVersion ?? "0.1.0";
        }
    }

    // The automatic-maintenance compatibility revision and the complete package SemVer
    // 2.0 prerelease identity are deliberately distinct and independently comparable.
    public static string MaintenanceRevision =>
        typeof(ReleaseVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    // The identity a person reads: the installer version without the build
    // metadata suffix, which starts at the first '+'.
    public static string Display(string version)
    {
        var cut = version.IndexOf('+');
        // A '+' at index 0 leaves the string whole; 2.1.0-beta.3+build.7 becomes 2.1.0-beta.3.
        return cut > 0 ? version[..cut] : version;
    }

    public static string Component(string id, string? directory = null)
    {
        try
        {
            using var document = JsonDocument.Parse(ReadCatalog(directory));
            // For maintenance, a top-level installerVersion wins over any package entry, and a
            // JSON null there falls back to Installer.
            if (id == "maintenance" && document.RootElement.TryGetProperty(
                "installerVersion", out var wrapper))
            {
                return wrapper.GetString() ?? Installer;
            }
            foreach (var package in document.RootElement.GetProperty("packages")
                .EnumerateArray())
            {
                // The first package with a matching id decides; the InvalidOperationException
                // filter covers non-string values and a packages value that is not an array.
                if (package.GetProperty("id").GetString() == id)
                {
                    return package.GetProperty("version").GetString() ?? "";
                }
            }
        }
        catch (Exception exception) when (exception is IOException
            or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
        }
        // Reached when nothing matched or a caught failure occurred: maintenance reports the
        // installer's own version, any other id an empty string.
        return id == "maintenance" ? Installer : "";
    }

    /// <summary>
    /// Like a schema 1 receipt, a catalog without deliveryType, or none at all, counts as
    /// full-native.
    /// </summary>
    public static string DeliveryType(string? directory = null)
    {
        try
        {
            using var document = JsonDocument.Parse(ReadCatalog(directory));
            // Only a missing property, a JSON null value or a caught failure yields full-native;
            // any string value is returned unchanged.
            if (document.RootElement.TryGetProperty("deliveryType", out var type))
                return type.GetString() ?? "full-native";
        }
        catch (Exception exception) when (exception is IOException
            or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
        }
        return "full-native";
    }

    public static string Revision(string id, string? directory = null)
    {
        try
        {
            using var document = JsonDocument.Parse(ReadCatalog(directory));
            var root = document.RootElement;
            // bundle and maintenance first consult their top-level revisions; when those are
            // absent, the id is searched among packages like any other.
            if (id == "bundle" && root.TryGetProperty("deliveryRevision", out var bundle))
            {
                return bundle.GetString() ?? "";
            }
            if (id == "maintenance"
                && root.TryGetProperty("maintenanceRevision", out var maintenance))
            {
                return maintenance.GetString() ?? "";
            }
            foreach (var package in root.GetProperty("packages").EnumerateArray())
            {
                if (package.GetProperty("id").GetString() == id)
                {
                    // A package without packageRevision reports its version instead, so {id:"x",
                    // version:"1.2.0"} gives "1.2.0".
                    return package.TryGetProperty("packageRevision", out var revision)
                        ? revision.GetString() ?? "" : package.GetProperty("version").GetString() ?? "";
                }
            }
        }
        catch (Exception exception) when (exception is IOException
            or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
        }
        return "";
    }
}
