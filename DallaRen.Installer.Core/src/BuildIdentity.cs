using System.Text.Json;
using System.Text.RegularExpressions;

namespace DallaRen.Installer;

/// The composite build stamped into this installer: which product it lays down,
/// and which update channel that product follows. One value rather than a
/// loose pair so an empty field cannot travel apart from its channel as a bare
/// string.
public sealed record BuildIdentity(string ProductVersion, string Channel)
{
    /// The value for a tree that has no build stamp at all.
    public static readonly BuildIdentity Unknown = new("", "");

    /// Anything a release writes as a product version passes; anything else
    /// does not. Deliberately a shape and not a parse.
    private static readonly Regex ProductPart = new(
        @"\A[0-9]+\.[0-9]+\.[0-9]+(?:-[0-9A-Za-z.-]+)?(?:\+[0-9A-Za-z.-]+)?\z",
        RegexOptions.CultureInvariant);

    public bool HasProduct => ProductVersion.Length > 0;

    public bool HasChannel => Channel.Length > 0;

    /// <summary>
    /// True when either half is stamped. Only a value with both fields empty, such as Unknown, is
    /// false.
    /// </summary>
    public bool IsKnown => HasProduct || HasChannel;

    /// The product version out of a native release id.
    ///
    /// A refused value is <c>""</c> and not whatever followed the marker: an
    /// id is trusted only when it is this build's own and its value is one a
    /// release writes, so an offline package written by another build cannot
    /// put its wording on this build's pages.
    public static string ProductVersionOf(string? nativeReleaseId, string installerVersion) {
        // A missing id, or one without the installer prefix, gives no product version.
        if (string.IsNullOrEmpty(nativeReleaseId) ||
            !nativeReleaseId.StartsWith("installer-", StringComparison.Ordinal)) { return ""; }

        var at = nativeReleaseId.IndexOf("-product-", StringComparison.Ordinal);
        // This also catches a missing marker, where IndexOf returns -1, and a marker that overlaps
        // the prefix. "installer-".Length is 10, the offset the next line slices from.
        if (at < "installer-".Length) { return ""; }

        var installerPart = nativeReleaseId[10..at];
        // 9 is the length of "-product-". For "installer-1.2.0-product-3.4.5" the installer part
        // is "1.2.0" and the product part "3.4.5".
        var productPart = nativeReleaseId[(at + 9)..];
        // An empty installer part, as in "installer--product-3.4.5", is refused before the
        // comparison, so it can never pass by matching an empty display form.
        if (installerPart.Length == 0 ||
            !string.Equals(installerPart, ReleaseVersion.Display(installerVersion), StringComparison.Ordinal) ||
            !ProductPart.IsMatch(productPart)) { return ""; }

        return productPart;
    }

    /// The update channel named on the command line, and only when the launch
    /// was made online.
    ///
    /// An offline directory puts this build back on whatever channel the
    /// package was made for, whatever the command line named, so the name may
    /// not reach a page about a build that is not running.
    public static string ChannelOf(SetupLaunchOptions? setup) =>
        setup is { OfflineDirectory: { Length: 0 }, Channel: "stable" or "beta" } ? setup.Channel : "";

    /// The composite build of a launch: what <paramref name="nativeReleaseId"/>
    /// names, and the channel this launch was made on.
    public static BuildIdentity From(string? nativeReleaseId, string installerVersion, SetupLaunchOptions? setup) =>
        new(ProductVersionOf(nativeReleaseId, installerVersion), ChannelOf(setup));

    /// The native release id a package declares, read from its own manifest;
    /// <c>""</c> when the manifest cannot be read or names none.
    public static string ReadReleaseId(string? directory = null) {
        try {
            using var doc = JsonDocument.Parse(File.ReadAllText(
                Path.Combine(directory ?? AppContext.BaseDirectory, "native-packages.json")));
            // Only a JSON object whose nativeReleaseId is a string yields a value. A number, null
            // or array there reads as "".
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("nativeReleaseId", out var value) &&
                value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? ""
                    : "";
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) {
            // A missing file or directory, a denied read or malformed JSON all read as "". Any
            // other exception still propagates.
            return "";
        }
    }

    /// <summary>
    /// With no directory given, the manifest is looked for in AppContext.BaseDirectory.
    /// </summary>
    public static BuildIdentity Read(SetupLaunchOptions? setup, string? directory = null) =>
        From(ReadReleaseId(directory), ReleaseVersion.Installer, setup);
}
