namespace DallaRen.Installer;

/// <summary>
/// The wording of the failures setup raises itself. A message starts with its key, so
/// <see cref="DiagnosticCode.Failure"/> can read the key back from the exception.
/// </summary>
public static class ErrorCatalog
{
    static readonly Dictionary<string, string> texts = new(StringComparer.Ordinal)
    {
        [DiagnosticCode.BrowserDownloadOOD] = "This setup download is out of date. Download setup again.",
        [DiagnosticCode.RefusedHelperTrust] = "The release helper could not be trusted, so it was not run.",
        [DiagnosticCode.CSharpInstallerFailed] = "Windows refused to start the maintenance installer.",
    };

    public static string Message(string key) => texts.TryGetValue(key, out var text) ? key + ": " + text : key;

    public static string? Text(string key) => texts.GetValueOrDefault(key);
}
