/*
 * Wraps diagnostic strings in token structs that hold only a checked or hashed form. Arguments
 * keep a name that fits a short option pattern and hash any value, or hash the whole argument.
 * Scope ids that fail their pattern become empty. Free text goes through DiagnosticRedactor and is
 * then cut to a length limit. Default instances read as "" because Value falls back on null.
 */
using System.Text.RegularExpressions;

namespace DallaRen.Installer;

/// <summary>Escaped argument.</summary>
public readonly partial record struct DiagnosticArgument : IDiagnosticToken
{
    private readonly string? value;
    /// <summary>Serialized token.</summary>
    public string Value => value ?? "";
    /// <summary>Retains safe names and redacts possible paths or secret values.</summary>
    public DiagnosticArgument(string argument)
    {
        string complete = argument ?? "";
        int equals = complete.IndexOf('=');
        string name = equals < 0 ? complete : complete[..equals];
        // A name is kept only if it matches and either has an '=' or starts with '-' or '/'; a
        // bare word such as "setup" is hashed whole. Example: "--log=C:\x" becomes "--log=#"
        // followed by the hash of "C:\x".
        bool safeName = NamePattern().IsMatch(name) && (equals >= 0 || name.StartsWith('-') || name.StartsWith('/'));
        value = safeName
            ? equals < 0 ? name : name + "=#" + DiagnosticHash.Of(complete[(equals + 1)..]).Value
            : "#" + DiagnosticHash.Of(complete).Value;
    }
    /// <summary>Escapes arguments.</summary>
    public static IReadOnlyList<DiagnosticArgument> Of(IEnumerable<string> arguments) =>
        arguments.Select(static argument => new DiagnosticArgument(argument)).ToArray();
    /// <inheritdoc />
    public override string ToString() => Value;
    /// <summary>
    /// Allows up to two leading dashes or slashes, then a letter, then at most 47 letters, digits
    /// or hyphens.
    /// </summary>
    [GeneratedRegex("^[-/]{0,2}[A-Za-z][A-Za-z0-9-]{0,47}$", RegexOptions.CultureInvariant)]
    private static partial Regex NamePattern();
}

/// <summary>Escaped scope identifier.</summary>
public readonly partial record struct DiagnosticScopeId : IDiagnosticToken
{
    private readonly string? value;
    /// <summary>Serialized token.</summary>
    public string Value => value ?? "";
    /// <summary>Constructs from a stable and valid operation identifier.</summary>
    public DiagnosticScopeId(string id) => value = id is not null && Pattern().IsMatch(id) ? id : "";
    /// <inheritdoc />
    public override string ToString() => Value;
    /// <summary>
    /// Example: "install.copy#0a1f" matches. It needs a lowercase first letter, at most 95 more
    /// characters, '#', and four lowercase hex digits.
    /// </summary>
    [GeneratedRegex("^[a-z][A-Za-z0-9._-]{0,95}#[0-9a-f]{4}$", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();
}

/// <summary>Ensures raw data never reaches the wire directly.</summary>
public readonly record struct DiagnosticText : IDiagnosticToken
{
    private readonly string? value;
    /// <summary>Serialized token.</summary>
    public string Value => value ?? "";
    private DiagnosticText(string text) => value = text;
    /// <summary>Applies the complete redactor and the length limit.</summary>
    public static DiagnosticText Redacted(string? text, int limit = 512)
    {
        if (string.IsNullOrEmpty(text)) return new("");
        string redacted = new DiagnosticRedactor([], DiagnosticEnvironment.Current).RedactText(text);
        // The limit applies to the redacted text. A negative limit makes the slice throw.
        return new(redacted.Length > limit ? redacted[..limit] : redacted);
    }
    /// <inheritdoc />
    public override string ToString() => Value;
}
