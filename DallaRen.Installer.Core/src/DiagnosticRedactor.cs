using System.Text.RegularExpressions;

namespace DallaRen.Installer;

/// <summary>
/// Free text (exception messages, tool output) can carry what the typed tokens never let in:
/// the session's secrets, credentials written into a URL, and the user's own paths and name.
/// A secret keeps a hash, so two lines naming the same one still correlate.
/// </summary>
public sealed partial class DiagnosticRedactor(IEnumerable<string> secrets, DiagnosticEnvironment environment)
{
    // Longest first, so a secret that contains another is replaced whole.
    private readonly string[] secrets = [.. secrets.Where(static s => s.Length > 0).Distinct().OrderByDescending(static s => s.Length)];

    public string RedactText(string text)
    {
        foreach (var secret in secrets)
            text = text.Replace(secret, "#" + DiagnosticHash.Of(secret).Value, StringComparison.Ordinal);
        text = UserInfo().Replace(text, "$1");
        return environment.Normalize(text, out _);
    }

    [GeneratedRegex(@"\b([A-Za-z][A-Za-z0-9+.-]*://)[^\s/?#@]*@", RegexOptions.CultureInvariant)]
    private static partial Regex UserInfo();
}
