/*
 * Records the user's profile, local app data, temp and program data folders and the user name, and
 * rewrites text so those values become tokens such as %USERPROFILE% and %USERNAME%. Current is
 * detected once, when the type is initialized. The replacement table and the user-name regex are
 * built on the first Normalize call and then reused by that instance. Normalize replaces paths
 * first and the user name after them, and reports the total number of substitutions through count.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DallaRen.Installer;

public sealed record DiagnosticEnvironment(string UserProfile, string LocalAppData, string Temp, string ProgramData, string UserName, IReadOnlyList<string> ShortUserProfiles) {
    public static DiagnosticEnvironment Current { get; } = Detect();
    private IReadOnlyList<(string Path, string Token)>? replacements;
    private Regex? userName;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetShortPathName(string longPath, StringBuilder shortPath, int length);

    private static DiagnosticEnvironment Detect() {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var shortPaths = new List<string>();
        // On Windows the short 8.3 form of the profile is also recorded, so text that spells the
        // profile that way is still replaced. It is kept only when the call succeeded, fit the
        // 520-character buffer and differs from the long path, ignoring case.
        if (OperatingSystem.IsWindows() && profile.Length > 0) {
            var buffer = new StringBuilder(520);
            var length = GetShortPathName(profile, buffer, buffer.Capacity);
            if (length > 0 && length < 520 && !string.Equals(buffer.ToString(), profile, StringComparison.OrdinalIgnoreCase)) shortPaths.Add(buffer.ToString());
        }
        return new(profile, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Environment.UserName, shortPaths);
    }

    private IReadOnlyList<(string Path, string Token)> Replacements => replacements ??= Build();

    private IReadOnlyList<(string Path, string Token)> Build() {
        var pairs = new List<(string Path, string Token)>();
        Add(Temp, "%TEMP%"); Add(LocalAppData, "%LOCALAPPDATA%"); Add(UserProfile, "%USERPROFILE%"); Add(ProgramData, "%PROGRAMDATA%");
        foreach (var value in ShortUserProfiles) Add(value, "%USERPROFILE%");
        // Longest paths go first, so C:\Users\ann\AppData\Local becomes %LOCALAPPDATA% before the
        // shorter prefix C:\Users\ann can turn it into %USERPROFILE%\AppData\Local.
        return pairs.OrderByDescending(pair => pair.Path.Length).ToArray();
        void Add(string path, string token) {
            var trimmed = path.TrimEnd('\\', '/');
            // Paths shorter than three characters after trimming, such as "" or "C:", are skipped.
            if (trimmed.Length < 3) return;
            // Each path is also matched with forward slashes and with doubled backslashes, as it
            // appears in JSON-escaped text.
            foreach (var variant in new[] { trimmed, trimmed.Replace('\\', '/'), trimmed.Replace("\\", "\\\\") }.Distinct(StringComparer.Ordinal))
                pairs.Add((variant, token));
        }
    }

    public string Normalize(string text, out int count) {
        count = 0;
        if (text.Length == 0) return text;
        foreach (var (path, token) in Replacements) {
            var position = text.IndexOf(path, StringComparison.OrdinalIgnoreCase);
            if (position < 0) continue;
            var builder = new StringBuilder(text.Length);
            var copied = 0;
            // Search resumes after each match, so a token just inserted is never matched again in
            // this pass.
            while (position >= 0) { builder.Append(text, copied, position - copied).Append(token); count++; copied = position + path.Length; position = text.IndexOf(path, copied, StringComparison.OrdinalIgnoreCase); }
            text = builder.Append(text, copied, text.Length - copied).ToString();
        }
        if (UserName.Trim().Length >= 3) {
            // The lookarounds keep "ann" from matching inside "joanna" or touching a % token. The
            // regex is cached with a five-second match timeout.
            userName ??= new Regex("(?<![A-Za-z0-9_%])" + Regex.Escape(UserName.Trim()) + "(?![A-Za-z0-9_%])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(5));
            var matches = 0;
            text = userName.Replace(text, _ => { matches++; return "%USERNAME%"; });
            count += matches;
        }
        return text;
    }
}
