/*
 * Parses version strings against a strict Semantic Versioning 2.0.0 pattern and orders them for
 * upgrade checks. Parse keeps major, minor and patch as BigInteger values and splits the
 * pre-release part on dots, discarding build metadata. Compare and TryCompare wrap Parse so that
 * input which fails to parse yields null or false instead of throwing. IsNewer builds on
 * TryCompare after one leading 'v' is stripped from each side.
 */
using System.Numerics;
using System.Text.RegularExpressions;

namespace DallaRen.Installer;

/// <summary>Comparison of Semantic Version 2.0.0 identifiers for upgrade decisions.</summary>
public sealed class SemanticVersion : IComparable<SemanticVersion>
{
    /// <summary>
    /// Groups 1 to 3 capture the core numbers without leading zeros and group 4 the pre-release
    /// identifiers; build metadata after '+' must be well formed but is not captured, so it never
    /// affects ordering.
    /// </summary>
    private static readonly Regex Pattern = new Regex(@"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-((?:0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*)(?:\.(?:0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*))*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$", RegexOptions.CultureInvariant);
    /// <summary>
    /// BigInteger lets a core number of any digit count parse without overflow.
    /// </summary>
    private readonly BigInteger[] core;
    private readonly string[] preRelease;

    private SemanticVersion(BigInteger[] core, string[] preRelease)
    {
        this.core = core;
        this.preRelease = preRelease;
    }

    public static SemanticVersion Parse(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        Match m = Pattern.Match(text);
        if (!m.Success) return null;
        return new SemanticVersion(
            new[] { BigInteger.Parse(m.Groups[1].Value), BigInteger.Parse(m.Groups[2].Value), BigInteger.Parse(m.Groups[3].Value) },
            m.Groups[4].Success ? m.Groups[4].Value.Split('.') : System.Array.Empty<string>());
    }

    public static int? Compare(string left, string right)
    {
        SemanticVersion l = Parse(left), r = Parse(right);
        return l == null || r == null ? null : l.CompareTo(r);
    }

    public int CompareTo(SemanticVersion other)
    {
        if (other == null) return 1;
        for (int i = 0; i < core.Length; i++)
        {
            int c = core[i].CompareTo(other.core[i]);
            if (c != 0) return System.Math.Sign(c);
        }
        // A release ranks above any pre-release of the same core, so 1.0.0 is newer than
        // 1.0.0-alpha.
        if (preRelease.Length == 0 || other.preRelease.Length == 0)
            return preRelease.Length == other.preRelease.Length ? 0 : preRelease.Length == 0 ? 1 : -1;
        for (int i = 0; i < System.Math.Min(preRelease.Length, other.preRelease.Length); i++)
        {
            bool leftNumeric = IsNumeric(preRelease[i]);
            bool rightNumeric = IsNumeric(other.preRelease[i]);
            // All-digit identifiers compare by value and rank below alphanumeric ones, which
            // compare ordinally: alpha.2 sorts before alpha.10, and 1 before beta.
            int c = leftNumeric && rightNumeric
                ? BigInteger.Parse(preRelease[i]).CompareTo(BigInteger.Parse(other.preRelease[i]))
                : leftNumeric != rightNumeric ? (leftNumeric ? -1 : 1) : System.String.CompareOrdinal(preRelease[i], other.preRelease[i]);
            if (c != 0) return System.Math.Sign(c);
        }
        // When every shared identifier is equal, the longer list wins, so 1.0.0-alpha sorts before
        // 1.0.0-alpha.1.
        return preRelease.Length.CompareTo(other.preRelease.Length);
    }

    private static bool IsNumeric(string identifier) => System.Linq.Enumerable.All(identifier, System.Char.IsAsciiDigit);

    public static bool TryCompare(string a, string b, out int result)
    {
        result = 0;
        int? c = Compare(Unprefixed(a), Unprefixed(b));
        if (c == null) return false;
        result = System.Math.Sign(c.Value);
        return true;
    }

    /// <summary>
    /// This is false when either string fails to parse, so an unreadable version never counts as
    /// newer.
    /// </summary>
    public static bool IsNewer(string candidate, string installed) => TryCompare(candidate, installed, out int c) && c > 0;

    /// <summary>
    /// Only a lowercase 'v' with text after it is removed: "v1.2.3" becomes "1.2.3", while "V1.2.3"
    /// and a bare "v" stay as they are and then fail to parse.
    /// </summary>
    private static string Unprefixed(string text) => text != null && text.Length > 1 && text[0] == 'v' ? text.Substring(1) : text;
}
