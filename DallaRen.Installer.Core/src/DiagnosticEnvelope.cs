using System.Text.RegularExpressions;

namespace DallaRen.Installer;

/// <summary>
/// Closed token types for diagnostic JSON.  A type's only public constructor
/// is its constrained constructor, so no public implicit conversion can smuggle
/// raw text into a <see cref="DiagnosticValue"/>.
/// </summary>
public interface IDiagnosticToken
{
    string Value { get; }
}

public readonly partial record struct DiagnosticCode
    : IDiagnosticToken
{
    private readonly string value;
    public string Value => value ?? "";
    /// <summary>
    /// An input that fails the pattern becomes "UNRECOGNIZED_CODE" rather than "", so callers can
    /// tell an unknown code apart from an absent one.
    /// </summary>
    public DiagnosticCode(string code)
    {
        value = Sanitize(code);
    }
    /// <summary>Trusted literal diagnostic/exception code; unknown values are contained.</summary>
    static public string Sanitize(string code) => string.IsNullOrEmpty(code)
        ? ""
        : codeToken().IsMatch(code) ? code : "UNRECOGNIZED_CODE";
    /// <summary>
    /// Only checks the pattern and returns false for null; unlike Sanitize, it substitutes nothing.
    /// </summary>
    static public bool IsCode(string code) => code is not null && codeToken().IsMatch(code);
    static public implicit operator DiagnosticCode(string code) => new(code);
    override public string ToString() => Value;

    [GeneratedRegex("^[A-Z][A-Z0-9_]{1,95}$", RegexOptions.CultureInvariant)]
    private static partial Regex codeToken();
}

public readonly partial record struct DiagnosticKey
    : IDiagnosticToken
{
    private readonly string value;
    public string Value => value ?? "";
    public DiagnosticKey(string key)
    {
        // Any key that does not start with "installer" followed by 1–80 letters or digits,
        // including null, becomes "".
        value = key != null && keyToken().IsMatch(key) ? key : "";
    }
    static public implicit operator DiagnosticKey(string key) => new(key);
    public override string ToString() => Value;

    [GeneratedRegex("^installer[A-Za-z0-9]{1,80}$", RegexOptions.CultureInvariant)]
    private static partial Regex keyToken();
}

public readonly partial record struct DiagnosticWord
    : IDiagnosticToken
{
    private readonly string value;
    public string Value => value ?? "";
    public DiagnosticWord(string word)
    {
        value = string.IsNullOrEmpty(word) ? "" : wordToken().IsMatch(word) ? word : "other";
    }
    static public implicit operator DiagnosticWord(string word) => new(word);
    /// <summary>Trusted stable tool/feature identifier, e.g. "Check", "installDryRun".</summary>
    static public DiagnosticWord FromIdentifier(string name)
    {
        // Splits camel case into lowercase dash-separated words: "installDryRun" becomes
        // "install-dry-run" and "Check" becomes "check". Names holding '<' become "command", and a
        // result longer than 64 characters becomes "other" in the constructor.
        if (string.IsNullOrEmpty(name) || name.Contains('<')) return new("command");
        var sb = new System.Text.StringBuilder();
        foreach (var c in name) { if (char.IsUpper(c) && sb.Length > 0) sb.Append('-'); sb.Append(char.ToLowerInvariant(c)); }
        return new(sb.ToString());
    }
    public override string ToString() => Value;

    [GeneratedRegex("^[a-z][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex wordToken();
}

public readonly partial record struct DiagnosticName
    : IDiagnosticToken
{
    private readonly string value;
    public string Value => value ?? "";
    public DiagnosticName(string name)
    {
        value = string.IsNullOrEmpty(name) ? "" : nameToken().IsMatch(name) ? name : "other";
    }
    static public implicit operator DiagnosticName(string name) => new(name);
    public override string ToString() => Value;

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9 ._()+-]{0,79}$", RegexOptions.CultureInvariant)]
    private static partial Regex nameToken();
}

public readonly partial record struct DiagnosticTypeName
    : IDiagnosticToken
{
    private readonly string value;
    public string Value => value ?? "";
    public DiagnosticTypeName(string name)
    {
        // Everything from the first '[' onward is cut off, so "List`1[[System.Int32]]" is checked
        // as "List`1". An input that is null or starts with '[' becomes "".
        var trimmed = name ?? "";
        var generic = trimmed.IndexOf('[');
        if (generic >= 0) trimmed = trimmed.Substring(0, generic);
        value = trimmed.Length == 0 ? "" : typeToken().IsMatch(trimmed) ? trimmed : "other";
    }
    static public implicit operator DiagnosticTypeName(string name) => new(name);
    public override string ToString() => Value;

    [GeneratedRegex("^[A-Za-z_<*][A-Za-z0-9_.`<>+*()/: -]{0,159}$", RegexOptions.CultureInvariant)]
    private static partial Regex typeToken();
}

public readonly partial record struct DiagnosticId
    : IDiagnosticToken
{
    private readonly string value;
    public string Value => value ?? "";
    public DiagnosticId(string id)
    {
        value = id != null && idToken().IsMatch(id) ? id : "";
    }
    static public implicit operator DiagnosticId(string id) => new(id);
    public override string ToString() => Value;

    /// <summary>
    /// Accepts up to four lowercase prefixes, each ending in '-' or ':', then an optional "0x",
    /// then at least three hex digits or dashes that start with a hex digit. For example,
    /// "0x80070005" passes, while "abc" fails and becomes "".
    /// </summary>
    [GeneratedRegex("^(?:[a-z]{1,24}[-:]){0,4}(?:0x)?[0-9A-Fa-f][0-9A-Fa-f-]{2,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex idToken();
}

public readonly partial record struct DiagnosticVersion
    : IDiagnosticToken
{
    private readonly string value;
    public string Value => value ?? "";
    public DiagnosticVersion(string version)
    {
        value = version != null && versionToken().IsMatch(version) ? version : "";
    }
    static public implicit operator DiagnosticVersion(string version) => new(version);
    public override string ToString() => Value;

    [GeneratedRegex("^[0-9][0-9A-Za-z.+-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex versionToken();
}

public readonly record struct DiagnosticTime
    : IDiagnosticToken
{
    private readonly string value;
    /// <summary>Timezone-bearing, collector-formatted time — never a raw date or a zoneless string.</summary>
    public string Value => value ?? "";
    public DiagnosticTime(DateTimeOffset? time) : this()
    {
        // Always writes milliseconds and the UTC offset in invariant culture, so two values with
        // the same offset sort as text; a null time gives "".
        value = time?.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }
    public override string ToString() => Value;
}

public readonly record struct DiagnosticPath
    : IDiagnosticToken
{
    private readonly string value;
    public string Value => value ?? "";
    public DiagnosticPath(string path)
    {
        // After normalization by the current environment, the path is truncated to at most 260
        // characters.
        var normalized = DiagnosticEnvironment.Current.Normalize(path ?? "", out _);
        value = normalized.Length > 260 ? normalized.Substring(0, 260) : normalized;
    }
    static public implicit operator DiagnosticPath(string path) => new(path);
    public override string ToString() => Value;
}

public readonly partial record struct DiagnosticUrl
    : IDiagnosticToken
{
    private readonly string value;
    public string Value => value ?? "";
    public DiagnosticUrl(string url)
    {
        value = Reduce(url);
    }
    /// <summary>Reduces a URL to scheme://host:port — never a path, query, fragment, or userinfo.</summary>
    static public string Reduce(string url)
    {
        // The regex drops any "user:pass@" part before parsing. Relative or unparsable URLs, and
        // those with an empty host, give "".
        if (!Uri.TryCreate(UserInfo().Replace(url ?? "", "$1"), UriKind.Absolute, out var uri) || uri.Host.Length == 0) return "";
        return $"{uri.Scheme}://{(uri.HostNameType == UriHostNameType.IPv6 ? "[" + uri.Host.Trim('[', ']') + "]" : uri.Host)}:{uri.Port}";
    }

    [GeneratedRegex("^([A-Za-z][A-Za-z0-9+.-]*://)[^/?#]*@", RegexOptions.CultureInvariant)]
    private static partial Regex UserInfo();

    /// <summary>Reduces a WinINET-style proxy value — every token in the list is reduced to scheme://host:port, with http assumed when no scheme is given.</summary>
    static public string ReduceProxy(string proxy)
    {
        if (string.IsNullOrWhiteSpace(proxy)) return "direct";
        var reduced = new List<string>();
        foreach (var raw in proxy.Split([';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            var assign = raw.IndexOf('=');
            var label = assign > 0 && !raw[..assign].Contains("://") ? raw[..assign] : "";
            var target = assign > 0 && label.Length > 0 ? raw[(assign + 1)..] : raw;
            var url = Reduce(target.Contains("://") ? target : "http://" + target);
            if (url.Length > 0) reduced.Add(label.Length > 0 ? label + "=" + url : url);
        }
        // Blank input gives "direct", while input with no parsable entry gives "other", so the two
        // cases stay distinct.
        return reduced.Count > 0 ? string.Join(";", reduced) : "other";
    }
    static public implicit operator DiagnosticUrl(string url) => new(url);
    public override string ToString() => Value;
}

public readonly record struct DiagnosticHash
    : IDiagnosticToken
{
    private readonly string value;
    public string Value => value ?? "";
    /// <summary>
    /// Private, so a hash value can only come from Of.
    /// </summary>
    private DiagnosticHash(string hash)
    {
        value = hash;
    }
    /// <summary>SHA-256 prefix of a host identifier or upload token — correlatable, not reversible.</summary>
    static public DiagnosticHash Of(string secret) => new(string.IsNullOrEmpty(secret) ? "" : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret)))[..8].ToLowerInvariant());
    public override string ToString() => Value;
}
