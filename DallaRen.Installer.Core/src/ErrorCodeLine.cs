namespace DallaRen.Installer;

/// <summary>
/// Raw failure codes kept in user-visible sentences so support can correlate
/// backend, npm and installer reports. Presentation lookups for the same code
/// belong in UsabilityPresentation; these helpers only append the label/value pair
/// after a complete sentence has been selected.
/// </summary>
public static class ErrorCodeLine
{
    /// <summary>One stable support-scannable code line.</summary>
    public static string Line(string code, Func<string, string> text) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture,
            text("installerErrorCodeLine"), code);

    /// <summary>
    /// The sentence followed by its code line. A blank code yields no trailing line.
    /// </summary>
    public static string Append(string sentence, string code, Func<string, string> text) =>
        code.Length == 0 ? sentence : sentence + "\n" + Line(code, text);
}
