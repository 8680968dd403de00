/*
 * Gathers diagnostic inputs as static helpers: selected files, event-log records, WSL and
 * scheduled-task output, and TCP listener tables. Each file group (journal, burn, requests, state,
 * resolver, platform, mode-switch) calls Enumerate under a fixed root, which drops excluded names
 * and reparse points and records each drop in a shared DiagnosticSkip list. The surviving files
 * become DiagnosticFile entries with archive-style names inside a DiagnosticSourceGroup.
 * ReadShared reads such a file within a byte bound, re-checking containment and reparse points,
 * and can keep only the tail. The rest are parsers over captured text or bytes, plus builders for
 * the event-log XPath queries those parsers consume.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace DallaRen.Installer;

/// <summary>
/// Enumerates only the governed diagnostic source classes.  It does not inspect process memory, driver
/// internals or arbitrary product data directories; LocalAppData reparse segments are skipped.
/// </summary>
public static partial class DiagnosticSources
{
    /// <summary>
    /// Embedded verbatim as the param1 match in the second SystemEventQueries filter, so only
    /// records whose param1 equals this exact text pass that filter.
    /// </summary>
    public const string DeviceServiceDisplayName = "DallaRen Device Service";

    /// <summary>
    /// Age cut-off for burn, request, platform and mode-switch files: anything written before now
    /// minus seven days is dropped, and only burn attempts named in referencedLogs escape it.
    /// </summary>
    public static readonly TimeSpan LogWindow = TimeSpan.FromDays(7);
    /// <summary>
    /// Journal files written before now minus fourteen days are dropped unless their full path is
    /// in the current set passed to Journal.
    /// </summary>
    public static readonly TimeSpan JournalWindow = TimeSpan.FromDays(14);

    /// <summary>
    /// The whole file name must match one alternative, anchored at both ends and case-insensitive,
    /// so "Server.PEM" is excluded but "server.pem.txt" is not. Enumerate reports each match as
    /// EXCLUDED_NAME instead of returning it.
    /// </summary>
    [GeneratedRegex(
        @"^(?:.*\.dpapi|.*\.pem|.*\.key|.*\.pfx|.*\.p12|.*\.ppk|id_.*|.*\.dump|.*\.sql|.*\.env|\.env|config\.toml|communication.*\.json|transport-.*|qualification.*\.json|access\.json)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExcludedName();

    public static bool IsExcluded(string fileName) => ExcludedName().IsMatch(fileName);

    /// <summary>
    /// Returns the files under root/relativeDirectory that match pattern as an already-built list,
    /// not a lazy sequence, so every entry appended to skipped exists before callers chain LINQ
    /// over the result. A directory outside root, or one that does not exist, yields an empty
    /// result and no skip. A reparse point between root and the directory yields one REPARSE_POINT
    /// skip for the whole directory.
    /// </summary>
    public static IEnumerable<FileInfo> Enumerate(
        string root,
        string relativeDirectory,
        string pattern,
        List<DiagnosticSkip> skipped,
        bool recursive = false)
    {
        // Combining and then normalising resolves ".." segments, and an absolute relativeDirectory
        // replaces root entirely, so the Within test that follows is what keeps the directory
        // under root.
        var directory = Path.GetFullPath(Path.Combine(root, relativeDirectory));
        if (!Within(root, directory) || !Directory.Exists(directory))
        {
            return Array.Empty<FileInfo>();
        }
        if (HasReparsePoint(root, directory))
        {
            skipped.Add(new DiagnosticSkip(Relative(root, directory), "REPARSE_POINT"));
            return Array.Empty<FileInfo>();
        }
        var files = new List<FileInfo>();
        try
        {
            // AttributesToSkip is None, so hidden and system files are not filtered out here.
            // Unreadable subfolders are passed over without throwing.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = recursive,
                AttributesToSkip = FileAttributes.None,
                IgnoreInaccessible = true,
                ReturnSpecialDirectories = false,
            };
            foreach (var file in new DirectoryInfo(directory).EnumerateFiles(pattern, options))
            {
                var relative = Relative(root, file.FullName);
                // The checks run in this order, so a file that is both excluded and a reparse
                // point is reported only as EXCLUDED_NAME.
                if (IsExcluded(file.Name))
                {
                    skipped.Add(new DiagnosticSkip(relative, "EXCLUDED_NAME"));
                    continue;
                }
                // With recursion a file can sit below a linked subfolder that the top-level check
                // did not cover, so the folder chain from root down to the file's own directory is
                // tested again.
                if (file.Attributes.HasFlag(FileAttributes.ReparsePoint)
                    || (recursive && HasReparsePoint(root, file.DirectoryName!)))
                {
                    skipped.Add(new DiagnosticSkip(relative, "REPARSE_POINT"));
                    continue;
                }
                files.Add(file);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // An exception during enumeration still returns the files gathered so far. The skip
            // entry names the directory, not the file being visited.
            skipped.Add(new DiagnosticSkip(Relative(root, directory), "ACCESS_DENIED"));
        }
        catch (IOException)
        {
            skipped.Add(new DiagnosticSkip(Relative(root, directory), "READ_FAILED"));
        }
        return files;
    }

    /// <summary>
    /// Turns a path into a root-relative path with forward slashes, e.g. root C:\R and C:\R\a\b.log
    /// give "a/b.log".
    /// </summary>
    private static string Relative(string root, string path) =>
        Path.GetRelativePath(root, path).Replace('\\', '/');

    /// <summary>
    /// Both sides are normalised and compared ignoring case. The root gets exactly one trailing
    /// separator before the prefix test, so root C:\Data does not contain C:\DataX\f. The root
    /// itself, with or without a trailing slash, counts as within.
    /// </summary>
    public static bool Within(string root, string path)
    {
        var fullPath = Path.GetFullPath(path);
        var fullRoot = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)
            || string.Equals(fullPath.TrimEnd('\\', '/'), fullRoot.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks from path up through its parents and tests each existing directory for the
    /// reparse-point attribute. It stops once the trimmed name is no longer longer than the trimmed
    /// root, so the root and anything above it are never tested. The stop test compares lengths
    /// only, and both callers test Within first.
    /// </summary>
    public static bool HasReparsePoint(string root, string path)
    {
        var boundary = Path.GetFullPath(root).TrimEnd('\\', '/');
        var current = new DirectoryInfo(Path.GetFullPath(path));
        while (current is not null && current.FullName.TrimEnd('\\', '/').Length > boundary.Length)
        {
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return true;
            }
            current = current.Parent;
        }
        return false;
    }

    /// <summary>Opens once with shared reads/writes/deletes and reads only its bounded part.</summary>
    public static byte[] ReadShared(DiagnosticFile file, long maximum) =>
        ReadShared(file, maximum, out _);

    /// <summary>
    /// Reads at most maximum bytes: normally the first maximum bytes, or, for a TailOnly file
    /// longer than maximum, the last ones, after sniffing the head's encoding into headEncoding.
    /// headEncoding stays null whenever no tail cut happens. Containment and reparse checks run
    /// before opening and again afterwards against the opened handle's resolved path. A failure
    /// throws UnauthorizedAccessException whose message is the reason.
    /// </summary>
    public static byte[] ReadShared(
        DiagnosticFile file,
        long maximum,
        out string? headEncoding)
    {
        headEncoding = null;
        if (!Within(file.Root, file.FullPath) || HasReparsePoint(file.Root, Path.GetDirectoryName(file.FullPath)!))
        {
            throw new UnauthorizedAccessException("REPARSE_POINT");
        }
        // Sharing read, write and delete lets this open succeed while another process holds the
        // file open for writing, or renames or deletes it.
        using var stream = new FileStream(
            file.FullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            64 * 1024,
            FileOptions.SequentialScan);
        // After opening, the file's own attribute is tested again.
        if (File.GetAttributes(file.FullPath).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new UnauthorizedAccessException("REPARSE_POINT");
        }
        // Off Windows, or when either path cannot be resolved, FinalPath returns null and the
        // OUTSIDE_ROOT comparison is skipped.
        var handlePath = FinalPath(stream.SafeFileHandle);
        if (handlePath is not null)
        {
            var file_root = FinalPath(file.Root);
            if (file_root is not null && !Within(file_root, handlePath))
            {
                throw new UnauthorizedAccessException("OUTSIDE_ROOT");
            }
        }
        // Example: a 10-byte TailOnly file with maximum 5 gives count 5 and tailBytes 5. With a
        // two-byte unit the odd start rounds up to 6, count becomes 4 and reading starts at offset
        // 6, so UTF-16 text is not split inside a code unit.
        var remaining = stream.Length;
        var count = Math.Min(remaining, maximum);
        if (file.TailOnly && remaining > count)
        {
            // Sniff the bounded head only; move the tail start forward so it begins on a
            // whole code unit of that same encoding.
            var headCount = (int)Math.Min(remaining, 4096L);
            var head = new byte[headCount];
            var read = Fill(stream, head, headCount);
            headEncoding = DiagnosticTextCodec.Sniff(head.AsSpan(0, read));
            var tailBytes = remaining - count;
            var unit = DiagnosticTextCodec.UnitBytes(headEncoding);
            if (unit == 2 && (tailBytes & 1) == 1)
            {
                tailBytes++;
            }
            count = remaining - tailBytes;
            stream.Seek(tailBytes, SeekOrigin.Begin);
        }
        // The stream can deliver fewer bytes than its length reported, for example if the file was
        // truncated in the meantime. The array is then cut to what was read.
        var bytes = new byte[count];
        var filled = Fill(stream, bytes, (int)count);
        return filled == bytes.Length ? bytes : bytes[..filled];
    }

    /// <summary>
    /// Reads until count bytes are in buffer or the stream ends, in requests of at most 1 MiB, and
    /// returns how many bytes arrived. A zero-byte read is taken as the end of the stream.
    /// </summary>
    private static int Fill(Stream stream, byte[] buffer, int count)
    {
        var filled = 0;
        while (filled < count)
        {
            var chunk = stream.Read(buffer, filled, Math.Min(count - filled, 1024 * 1024));
            if (chunk == 0)
            {
                break;
            }
            filled += chunk;
        }
        return filled;
    }

    /// <summary>Drop a partial trailing record (tailing may end mid-line) and, for a tail
    /// window, a partial leading one.</summary>
    public static string CompleteLines(string text, bool tail)
    {
        // Example: "a\nb\nc" gives "a\nb\n" without tail and "b\n" with it. Text with no newline
        // becomes empty either way, as does a tail window holding only one newline.
        var last = text.LastIndexOf('\n');
        text = last < 0 ? "" : text[..(last + 1)];
        if (tail)
        {
            var first = text.IndexOf('\n');
            text = first < 0 ? "" : text[(first + 1)..];
        }
        return text;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint length, uint flags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(
        string name,
        uint access,
        uint share,
        nint security,
        uint disposition,
        uint flags,
        nint template);

    /// <summary>
    /// Asks Windows for the handle's final path in a 1024-character buffer; a zero result, or one
    /// that would not fit, returns null. The long-path prefix is stripped so the result compares
    /// with ordinary paths: "\\?\C:\x" becomes "C:\x" and "\\?\UNC\srv\s" becomes "\\srv\s".
    /// </summary>
    private static string? FinalPath(SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        var path = new StringBuilder(1024);
        var n = GetFinalPathNameByHandle(handle, path, (uint)path.Capacity, 0);
        if (n == 0 || n >= path.Capacity)
        {
            return null;
        }
        var text = path.ToString();
        if (text.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
        {
            return @"\\" + text[8..];
        }
        return text.StartsWith(@"\\?\", StringComparison.Ordinal) ? text[4..] : text;
    }

    /// <summary>
    /// Opens a handle on the directory itself with the given arguments and resolves it through the
    /// handle overload. Returns null off Windows, for a missing directory, or when the handle is
    /// invalid. The handle is disposed on return.
    /// </summary>
    private static string? FinalPath(string directory)
    {
        if (!OperatingSystem.IsWindows() || !Directory.Exists(directory))
        {
            return null;
        }
        using var handle = CreateFile(directory, 0, 7, 0, 3, 0x02000000u, 0);
        return handle.IsInvalid ? null : FinalPath(handle);
    }

    /// <summary>Current journals plus any file a current receipt/evidence references.</summary>
    public static DiagnosticSourceGroup Journal(
        DiagnosticRoots roots,
        DateTime nowUtc,
        IReadOnlyCollection<string> current)
    {
        var skipped = new List<DiagnosticSkip>();
        // The current paths are normalised to full paths and compared ignoring case, so a listed
        // journal is kept however old it is and is sorted ahead of all others.
        var own = current.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Journal must lie under LocalAppData. Otherwise the relative path starts with "..",
        // Within fails inside Enumerate, and the group comes back empty.
        var files = Enumerate(
                roots.LocalAppData,
                Path.GetRelativePath(roots.LocalAppData, roots.Journal),
                "*.jsonl",
                skipped)
            .Where(f => own.Contains(f.FullName) || f.LastWriteTimeUtc >= nowUtc - JournalWindow)
            .OrderByDescending(f => own.Contains(f.FullName))
            .ThenByDescending(f => f.LastWriteTimeUtc)
            .Select(f => new DiagnosticFile(
                roots.LocalAppData, f.FullName, "journal/" + f.Name, DiagnosticFormat.JsonLines,
                f.Length, f.LastWriteTimeUtc))
            .ToArray();
        // Group number 2 with a 24 MiB figure. Entries are named "journal/" plus the file's leaf
        // name, so subfolder structure is not kept.
        return new DiagnosticSourceGroup(2, "journal", 24L * 1024 * 1024, files, skipped);
    }

    /// <summary>
    /// Matches the tail removed to get an attempt stem: an optional "_", three digits, "_" and any
    /// slash-free run, then an optional ".elevated", then ".log". For example, "DallaRen-x.log",
    /// "DallaRen-x.elevated.log" and "DallaRen-x_001_Pkg.elevated.log" all reduce to "DallaRen-x".
    /// </summary>
    [GeneratedRegex(@"(?:_\d{3}_[^\\/]*)?(?:\.elevated)?\.log$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AttemptSuffix();

    /// <summary>An attempt's logs share a stem: the base log, its elevated counterpart and
    /// any `_NNN_` numbered continuation.</summary>
    public static string AttemptOf(string fileName) => AttemptSuffix().Replace(fileName, "");

    /// <summary>
    /// Works on attempts, not single files. Temp's top-level DallaRen-*.log files are grouped by
    /// stem, and a group survives when it is referenced or its newest file falls within LogWindow.
    /// Groups sort current first, then referenced, then by newest write. The first 25 groups are
    /// returned with all their files in name order, so the file count can exceed 25.
    /// </summary>
    public static DiagnosticSourceGroup BurnLogs(
        DiagnosticRoots roots,
        DateTime nowUtc,
        IReadOnlyCollection<string> referencedLogs,
        string? currentLog = null)
    {
        var skipped = new List<DiagnosticSkip>();
        // Attempts are compared by stem: current first, then referenced, then newest; capped.
        var current = currentLog is { Length: > 0 } ? AttemptOf(Path.GetFileName(roots.Expand(currentLog))) : "";
        var referenced = referencedLogs
            .Select(p => AttemptOf(Path.GetFileName(roots.Expand(p))))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ordered = Enumerate(roots.Temp, ".", "DallaRen-*.log", skipped)
            .GroupBy(f => AttemptOf(f.Name), StringComparer.OrdinalIgnoreCase)
            .Where(g => referenced.Contains(g.Key) || g.Max(f => f.LastWriteTimeUtc) >= nowUtc - LogWindow)
            .OrderByDescending(g => StringComparer.OrdinalIgnoreCase.Equals(g.Key, current))
            .ThenByDescending(g => referenced.Contains(g.Key))
            .ThenByDescending(g => g.Max(f => f.LastWriteTimeUtc))
            .ToArray();
        // Each dropped attempt yields one CAP_EXCEEDED skip named after its stem, not one skip per
        // file.
        foreach (var skip in ordered.Skip(25))
        {
            skipped.Add(new DiagnosticSkip("burn/" + skip.Key + ".log", "CAP_EXCEEDED"));
        }
        var files = ordered
            .Take(25)
            .SelectMany(g => g.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            .Select(f => new DiagnosticFile(
                roots.Temp, f.FullName, "burn/" + f.Name, DiagnosticFormat.Text, f.Length, f.LastWriteTimeUtc))
            .ToArray();
        // Group number 3 with a 64 MiB figure. Files keep their leaf names under "burn/".
        return new DiagnosticSourceGroup(3, "burn", 64L * 1024 * 1024, files, skipped);
    }

    /// <summary>LogPath references in the native-session receipts.</summary>
    public static IReadOnlyList<string> SessionLogReferences(DiagnosticRoots roots)
    {
        // Looks at up to the 64 newest native-session.json files anywhere under
        // Maintenance/sessions. The skip list passed to Enumerate is a throwaway, so oversized,
        // unreadable or malformed files are passed over without any record. Results come newest
        // receipt first and may repeat a path.
        var references = new List<string>();
        var directory = Path.Combine(
            Path.GetRelativePath(roots.LocalAppData, roots.Maintenance), "sessions");
        foreach (var file in Enumerate(roots.LocalAppData, directory, "native-session.json", new(), true)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Take(64))
        {
            if (file.Length > 1024L * 1024)
            {
                continue;
            }
            try
            {
                using var document = JsonDocument.Parse(
                    ReadShared(
                        new DiagnosticFile(
                            roots.LocalAppData,
                            file.FullName,
                            "",
                            DiagnosticFormat.Json,
                            file.Length,
                            file.LastWriteTimeUtc),
                        1024L * 1024));
                // Only a non-empty string logPath on an object root is taken; any other shape adds
                // nothing.
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("logPath", out var p)
                    && p.ValueKind == JsonValueKind.String
                    && p.GetString() is { Length: > 0 } log)
                {
                    references.Add(log);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }
        return references;
    }

    public static DiagnosticSourceGroup RequestLogs(
        DiagnosticRoots roots,
        DateTime nowUtc)
    {
        var skipped = new List<DiagnosticSkip>();
        var directory = Path.GetRelativePath(roots.LocalAppData, roots.Diagnostics);
        // Four non-recursive enumerations of the same Diagnostics folder share one skip list.
        // After the seven-day filter, all files sort newest first regardless of which pattern
        // found them, and each is named "coordinator/" plus its leaf name.
        var files = Enumerate(roots.LocalAppData, directory, "requests-*.jsonl", skipped)
            .Concat(Enumerate(roots.LocalAppData, directory, "native-*.jsonl", skipped))
            .Concat(Enumerate(roots.LocalAppData, directory, "runtime-host.jsonl", skipped))
            .Concat(Enumerate(roots.LocalAppData, directory, "runtime-host.jsonl.1", skipped))
            .Where(f => f.LastWriteTimeUtc >= nowUtc - LogWindow)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => new DiagnosticFile(
                roots.LocalAppData,
                f.FullName,
                "coordinator/" + f.Name,
                DiagnosticFormat.JsonLines,
                f.Length,
                f.LastWriteTimeUtc))
            .ToArray();
        // Group number 4 with an 8 MiB figure.
        return new DiagnosticSourceGroup(
            4,
            "requests",
            8L * 1024 * 1024,
            files,
            skipped);
    }

    public static DiagnosticSourceGroup State(DiagnosticRoots roots)
    {
        var skipped = new List<DiagnosticSkip>();
        var files = new List<DiagnosticFile>();
        // Maintenance and Distribution are both addressed relative to LocalAppData, so each must
        // lie under it for its files to be found.
        var localRelative = Path.GetRelativePath(roots.LocalAppData, roots.Maintenance);
        var deviceRelative = Path.GetRelativePath(roots.LocalAppData, roots.Distribution);
        // Local helper that appends to the shared files and skipped lists. The entry name keeps
        // the path below the enumerated folder, so a recursive match at sessions/a/b.json becomes
        // "maintenance/sessions/a/b.json".
        void Add(
            string relativeDirectory,
            string pattern,
            string entryFolder,
            bool recursive = false)
        {
            foreach (var file in Enumerate(roots.LocalAppData, relativeDirectory, pattern, skipped, recursive))
            {
                var relative = entryFolder + "/" + Path.GetRelativePath(
                    Path.Combine(roots.LocalAppData, relativeDirectory), file.FullName).Replace('\\', '/');
                files.Add(new DiagnosticFile(
                    roots.LocalAppData,
                    file.FullName,
                    relative,
                    DiagnosticFormat.Json,
                    file.Length,
                    file.LastWriteTimeUtc));
            }
        }
        // Maintenance runtime state, sessions and transfer operations, then the distribution
        // policy, sessions and current online session.
        Add(localRelative, "targets.json", "maintenance");
        Add(localRelative, "runtime-startup.json", "maintenance");
        Add(localRelative, "runtime-host-status.json", "maintenance");
        Add(localRelative, "installation-source.json", "maintenance");
        Add(Path.Combine(localRelative, "sessions"), "*.json", "maintenance/sessions", true);
        Add(Path.Combine(localRelative, "transfers"), "op-*.json", "maintenance/transfers");
        Add(deviceRelative, "policy.json", "distribution");
        Add(Path.Combine(deviceRelative, "sessions"), "*.json", "distribution/sessions");
        Add(Path.Combine(deviceRelative, "online-sessions"), "current.json", "distribution/online-sessions", true);

        // The call order above does not fix the output order: all state files are re-sorted newest
        // first. Group number 6 with a 4 MiB figure.
        return new DiagnosticSourceGroup(
            6,
            "state",
            4L * 1024 * 1024,
            files.OrderByDescending(f => f.LastWriteUtc).ToArray(),
            skipped);
    }

    public static DiagnosticSourceGroup Resolver(DiagnosticRoots roots)
    {
        var skipped = new List<DiagnosticSkip>();
        // Takes every file whose name starts with "resolver.jsonl" in Distribution/logs. Sorting
        // by name length puts the exact "resolver.jsonl" first, and that file keeps its name while
        // any other match is named "resolver.previous.jsonl". Each entry passes true as a seventh
        // DiagnosticFile argument that the other groups leave at its default.
        var files = Enumerate(
                roots.LocalAppData,
                Path.Combine(Path.GetRelativePath(roots.LocalAppData, roots.Distribution), "logs"),
                "resolver.jsonl*",
                skipped)
            .OrderBy(f => f.Name.Length)
            .Select(f => new DiagnosticFile(
                roots.LocalAppData,
                f.FullName,
                "distribution/" + (f.Name.Equals("resolver.jsonl", StringComparison.OrdinalIgnoreCase)
                    ? "resolver.jsonl"
                    : "resolver.previous.jsonl"),
                DiagnosticFormat.JsonLines,
                f.Length,
                f.LastWriteTimeUtc,
                true))
            .ToArray();
        // Group number 7 with a 4 MiB figure.
        return new DiagnosticSourceGroup(
            7,
            "resolver",
            4L * 1024 * 1024,
            files,
            skipped);
    }

    public static DiagnosticSourceGroup Platform(DiagnosticRoots roots, DateTime nowUtc)
    {
        var skipped = new List<DiagnosticSkip>();
        // Two non-recursive enumerations of the platform log directory, one per file shape.
        var directory = Path.GetRelativePath(roots.ProgramData, roots.PlatformLogs);
        // Each file carries the format of the pattern that found it: msiexec logs as Text and
        // prepare-platform records as Json. Both kinds are age-filtered and merged newest first.
        var files = Enumerate(roots.ProgramData, directory, "wsl-msiexec-*.log", skipped)
            .Select(f => (Info: f, Format: DiagnosticFormat.Text))
            .Concat(Enumerate(roots.ProgramData, directory, "prepare-platform-*.json", skipped)
                .Select(f => (Info: f, Format: DiagnosticFormat.Json)))
            .Where(item => item.Info.LastWriteTimeUtc >= nowUtc - LogWindow)
            .OrderByDescending(item => item.Info.LastWriteTimeUtc)
            .Select(item => new DiagnosticFile(
                roots.ProgramData,
                item.Info.FullName,
                "platform/" + item.Info.Name,
                item.Format,
                item.Info.Length,
                item.Info.LastWriteTimeUtc))
            .ToArray();
        // Group number 8 with a 16 MiB figure, rooted at ProgramData rather than LocalAppData.
        return new DiagnosticSourceGroup(8, "platform", 16L * 1024 * 1024, files, skipped);
    }

    public static DiagnosticSourceGroup ModeSwitches(DiagnosticRoots roots, DateTime nowUtc)
    {
        var skipped = new List<DiagnosticSkip>();
        // Bounded count: at most the 32 newest recent mode-switch records.
        var files = Enumerate(
                roots.ProgramData,
                Path.Combine("DallaRen", "Maintenance"),
                "mode-switch-*.json",
                skipped)
            .Where(f => f.LastWriteTimeUtc >= nowUtc - LogWindow)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Take(32)
            .Select(f => new DiagnosticFile(
                roots.ProgramData,
                f.FullName,
                "mode-switch/" + f.Name,
                DiagnosticFormat.Json,
                f.Length,
                f.LastWriteTimeUtc))
            .ToArray();
        // Group number 3 with a 1 MiB figure. After Take(32), files beyond the newest 32 are
        // dropped without a skip entry.
        return new DiagnosticSourceGroup(3, "mode-switch", 1024L * 1024, files, skipped);
    }

    /// <summary>Decoded LocalAppData recovery/prepared-removal manifests.  A payload may be a
    /// JSON document held as a string, so payload strings are parsed in both forms.</summary>
    public static IReadOnlyList<Dictionary<string, object?>> RuntimeRecovery(
        DiagnosticRoots roots,
        List<DiagnosticSkip> skipped)
    {
        // Returns one record per readable manifest, in enumeration order. Skips are appended to
        // the caller's list.
        var records = new List<Dictionary<string, object?>>();
        var localRelative = Path.GetRelativePath(roots.LocalAppData, roots.Maintenance);
        var recoveryDirectory = Path.Combine(localRelative, "runtime-recovery");
        // The search is recursive, but only operation.json, active.json and files sitting directly
        // in a folder named prepared-removals are read.
        foreach (var file in Enumerate(roots.LocalAppData, recoveryDirectory, "*.json", skipped, true)
            .Where(f => f.Name is "operation.json" or "active.json"
                || f.Directory?.Name == "prepared-removals"))
        {
            try
            {
                // The size is checked from the directory entry before reading, and ReadShared is
                // also bounded at 1 MiB.
                if (file.Length > 1024L * 1024)
                {
                    skipped.Add(new DiagnosticSkip("runtime-recovery/" + file.Name, "CAP_EXCEEDED"));
                    continue;
                }
                using var document = JsonDocument.Parse(
                    ReadShared(
                        new DiagnosticFile(
                            roots.LocalAppData,
                            file.FullName,
                            "",
                            DiagnosticFormat.Json,
                            file.Length,
                            file.LastWriteTimeUtc),
                        1024L * 1024));
                var envelope = document.RootElement;
                // An envelope with a payload property contributes that value; otherwise the whole
                // root is the record.
                var value = envelope.TryGetProperty("payload", out var payload)
                    ? payload
                    : envelope;
                // A string payload is parsed again as JSON. If that parse fails, the file adds
                // neither a record nor a skip.
                if (value.ValueKind == JsonValueKind.String
                    && value.GetString() is { } escaped)
                {
                    try
                    {
                        using var parsed = JsonDocument.Parse(escaped);
                        records.Add(OperationRecord(parsed.RootElement, file.Name));
                    }
                    catch (JsonException)
                    {
                    }
                    continue;
                }
                records.Add(OperationRecord(value, file.Name));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Skip names use only the leaf name under "runtime-recovery/", so same-named files
                // in different subfolders look alike.
                skipped.Add(new DiagnosticSkip(
                    "runtime-recovery/" + file.Name,
                    ex is UnauthorizedAccessException ? "ACCESS_DENIED" : "READ_FAILED"));
            }
        }
        return records;
    }

    /// <summary>
    /// Builds a dictionary with the same nine keys every time. Missing, non-string or non-object
    /// input gives "" for text fields and null for sequence. Sequence is also null when its value
    /// is not an integer that fits in Int64. Identifiers, words and codes pass through
    /// DiagnosticId, DiagnosticWord and DiagnosticCode, and their Value is stored; createdAt and
    /// updatedAt are copied as raw text.
    /// </summary>
    internal static Dictionary<string, object?> OperationRecord(JsonElement value, string source)
    {
        string Text(string name) =>
            value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(name, out var item)
            && item.ValueKind == JsonValueKind.String
                ? item.GetString() ?? ""
                : "";
        long? Integer(string name) =>
            value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(name, out var item)
            && item.TryGetInt64(out var number)
                ? number
                : null;
        return new Dictionary<string, object?>
        {
            ["source"] = source,
            ["operationId"] = new DiagnosticId(Text("operationId")).Value,
            ["action"] = new DiagnosticWord(Text("action")).Value,
            ["state"] = new DiagnosticWord(Text("state")).Value,
            ["stage"] = new DiagnosticWord(Text("stage")).Value,
            ["sequence"] = Integer("sequence"),
            ["errorCode"] = new DiagnosticCode(Text("errorCode")).Value,
            ["createdAt"] = Text("createdAt"),
            ["updatedAt"] = Text("updatedAt"),
        };
    }

    /// <summary>One rendered event record: <paramref name="Log"/> is the channel queried; the
    /// System fields, EventData values, decoded binary service key and message follow.</summary>
    public sealed record WindowsEvent(
        string Log,
        string Provider,
        int EventId,
        int Level,
        DateTimeOffset? At,
        long RecordId,
        IReadOnlyList<string> Data,
        string ServiceKey,
        string Message)
    {
        /// <summary>The second data value when it is a `%%`-prefixed numeric code.</summary>
        public long? ExitCode =>
            Data.Count > 1 && Data[1].StartsWith("%%", StringComparison.Ordinal)
            && long.TryParse(
                Data[1][2..],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var code)
                ? code
                : null;
    }

    /// <summary>
    /// Maps a provider and event ID to a normalised kind, with the provider matched ignoring case.
    /// ToPowerSessionEvents drops any event not listed here. PowerSessionEventQuery lists the same
    /// pairs, so the two must change together.
    /// </summary>
    private static readonly (string Provider, int EventId, string Kind)[] PowerKinds =
    [
        ("Microsoft-Windows-Kernel-Power", 42, "sleep-enter"),
        ("Microsoft-Windows-Kernel-Power", 107, "sleep-exit"),
        ("Microsoft-Windows-Kernel-Power", 506, "standby-enter"),
        ("Microsoft-Windows-Kernel-Power", 507, "standby-exit"),
        ("Microsoft-Windows-Kernel-Power", 41, "unexpected-shutdown"),
        ("Microsoft-Windows-Power-Troubleshooter", 1, "sleep-exit"),
        ("EventLog", 6008, "unexpected-shutdown"),
        ("EventLog", 6005, "log-start"),
        ("EventLog", 6006, "log-stop"),
        ("User32", 1074, "restart-initiated"),
        ("Microsoft-Windows-Winlogon", 7001, "sign-in"),
        ("Microsoft-Windows-Winlogon", 7002, "sign-out"),
    ];

    /// <summary>One normalized power or session transition.</summary>
    public sealed record PowerSessionEvent(
        DateTimeOffset? At,
        string Provider,
        int EventId,
        string Kind,
        string Reason,
        bool? CurrentUser);

    /// <summary>Newest-first normalized transitions.  Only numeric Kernel-Power reason codes, the
    /// User32 action and hex reason code, and whether a Winlogon SID is the current user's leave
    /// this boundary.</summary>
    public static IReadOnlyList<PowerSessionEvent> ToPowerSessionEvents(
        IEnumerable<WindowsEvent> events,
        string currentUserSid)
    {
        // Numeric accepts 1 to 10 ASCII digits, and Hex accepts "0x" plus 1 to 8 hex digits. Data
        // returns the trimmed value at an index, or "" when the index is absent.
        bool Numeric(string value) => value.Length is > 0 and <= 10
            && value.All(char.IsAsciiDigit);
        bool Hex(string value) => value.Length is > 2 and <= 10
            && value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && value[2..].All(char.IsAsciiHexDigit);
        string Data(WindowsEvent w, int index) => index < w.Data.Count ? w.Data[index].Trim() : "";
        var result = new List<PowerSessionEvent>();
        foreach (var e in events)
        {
            // FirstOrDefault on a tuple array returns a tuple of defaults when nothing matches, so
            // a null Kind marks an unlisted event.
            var kind = PowerKinds.FirstOrDefault(k =>
                k.EventId == e.EventId && string.Equals(k.Provider, e.Provider, StringComparison.OrdinalIgnoreCase));
            if (kind.Kind is null)
            {
                continue;
            }
            var reason = "";
            bool? sameUser = null;
            // Only three providers get a reason or a user flag. Power-Troubleshooter and EventLog
            // events keep "" and null.
            switch (e.Provider.ToLowerInvariant())
            {
                case "microsoft-windows-kernel-power":
                    // Kernel-Power reasons come from Data[0] for 41 and 506, and from Data[2] for
                    // 42, and are kept only when purely numeric.
                    reason = e.EventId switch
                    {
                        41 => Numeric(Data(e, 0)) ? Data(e, 0) : "",
                        42 => Numeric(Data(e, 2)) ? Data(e, 2) : "",
                        506 => Numeric(Data(e, 0)) ? Data(e, 0) : "",
                        _ => "",
                    };
                    break;
                case "user32":
                    {
                        var action = Data(e, 4).ToLowerInvariant();
                        var reasonCode = Data(e, 3);
                        // Example: action "Restart" with code "0x1A" gives "restart 0x1a". With no
                        // action value, the same code gives "0x1a". Action "shutdown" with a
                        // non-hex code gives "shutdown".
                        reason = (action is "restart" or "power off" or "shutdown" ? action : "")
                            + (Hex(reasonCode) ? (action.Length > 0 ? " " : "") + reasonCode.ToLowerInvariant() : "");
                        break;
                    }
                case "microsoft-windows-winlogon":
                    {
                        // The first data value starting "S-1-" is taken as the SID. CurrentUser is
                        // null when no SID is found or currentUserSid is empty; otherwise it is a
                        // case-insensitive comparison.
                        var sid = e.Data.Select(d => d.Trim()).FirstOrDefault(d => d.StartsWith("S-1-", StringComparison.Ordinal)) ?? "";
                        sameUser = sid.Length > 0 && currentUserSid.Length > 0
                            ? string.Equals(sid, currentUserSid, StringComparison.OrdinalIgnoreCase) : null;
                        break;
                    }
            }
            // Provider is written in the table's spelling, not the event's.
            result.Add(new PowerSessionEvent(e.At, kind.Provider, e.EventId, kind.Kind, reason, sameUser));
        }
        // Sorted newest first. Events without a time compare lowest and end up last.
        return result.OrderByDescending(e => e.At).ToArray();
    }

    /// <summary>
    /// Example: EventIds(41, 42) gives "EventID=41 or EventID=42". Invariant formatting keeps the
    /// digits free of culture settings.
    /// </summary>
    public static string EventIds(params int[] ids) =>
        string.Join(" or ", ids.Select(id => FormattableString.Invariant($"EventID={id}")));

    /// <summary>
    /// The ports AnalyzePorts expects to be held by the device service.
    /// </summary>
    public static readonly int[] DeviceServicePorts = [18080, 50051];

    /// <summary>
    /// Builds one XPath filter over the System element: each provider is paired with its event IDs,
    /// and the whole is ANDed with an age limit in whole milliseconds. For example, a one-day
    /// window gives 86400000.
    /// </summary>
    public static string PowerSessionEventQuery(TimeSpan window)
    {
        var recent = FormattableString.Invariant(
            $"TimeCreated[timediff(@SystemTime) <= {(long)window.TotalMilliseconds}]");
        return "*[System[(" +
            "(Provider[@Name='Microsoft-Windows-Kernel-Power'] and (" + EventIds(41, 42, 107, 506, 507) + "))" +
            " or (Provider[@Name='Microsoft-Windows-Power-Troubleshooter'] and (" + EventIds(1) + "))" +
            " or (Provider[@Name='EventLog'] and (" + EventIds(6005, 6006, 6008) + "))" +
            " or (Provider[@Name='User32'] and (" + EventIds(1074) + "))" +
            " or (Provider[@Name='Microsoft-Windows-Winlogon'] and (" + EventIds(7001, 7002) + ")))" +
            " and " + recent + "]]";
    }

    /// <summary>
    /// Returns three filters that share the same age limit. The second adds an EventData test with
    /// the display name placed directly between single quotes.
    /// </summary>
    public static IReadOnlyList<string> SystemEventQueries(TimeSpan window)
    {
        var recent = FormattableString.Invariant(
            $"TimeCreated[timediff(@SystemTime) <= {(long)window.TotalMilliseconds}]");
        var service = "Provider[@Name='Service Control Manager']";
        return
        [
            // SCM failure and installation records; this service's state/start-type changes;
            // all state/start-type changes.
            $"*[System[{service} and ({EventIds(7000, 7001, 7009, 7011, 7022, 7023, 7024, 7026, 7031, 7032, 7034, 7045)}) and {recent}]]",
            $"*[System[{service} and ({EventIds(7036, 7040)}) and {recent}]] and *[EventData[Data[@Name='param1']='{DeviceServiceDisplayName}']]",
            $"*[System[{service} and ({EventIds(7036, 7040)}) and {recent}]]",
        ];
    }

    /// <summary>Parses rendered <c>&lt;Event&gt;</c> XML documents into the typed System fields,
    /// the named or anonymous <c>EventData</c> values, the rendered message and the service
    /// identity decoded from the hex binary data.</summary>
    public static IReadOnlyList<WindowsEvent> ParseRenderedXml(string log, string xml)
    {
        // Fragment conformance lets several top-level Event elements sit in one string. DTD
        // processing is prohibited and the resolver is null.
        var result = new List<WindowsEvent>();
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            ConformanceLevel = ConformanceLevel.Fragment,
            IgnoreWhitespace = true,
        };
        using var xmlReader = XmlReader.Create(new StringReader(xml), settings);
        try
        {
            while (xmlReader.Read())
            {
                if (xmlReader.NodeType != XmlNodeType.Element || xmlReader.LocalName != "Event")
                {
                    continue;
                }
                // Each Event is read through a subtree reader, so fields are collected per event.
                // Once the subtree is disposed, the outer reader resumes after that event.
                using var reader = xmlReader.ReadSubtree();
                var provider = "";
                var serviceKey = "";
                var message = "";
                var eventId = 0;
                var level = 0;
                long recordId = 0;
                DateTimeOffset? created = null;
                var data = new List<string>();
                reader.Read();
                // Branches that call ReadElementContentAsString already move past their element;
                // every other branch calls Read, so each pass of the loop advances.
                while (!reader.EOF)
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        reader.Read();
                        continue;
                    }
                    switch (reader.LocalName)
                    {
                        case "Provider":
                            // Only the first Provider element sets the provider.
                            if (provider.Length == 0)
                            {
                                provider = reader.GetAttribute("Name") ?? "";
                            }
                            reader.Read();
                            break;
                        // A time without an offset is taken as UTC. An unparsable time leaves At
                        // null.
                        case "TimeCreated":
                            if (DateTimeOffset.TryParse(
                                reader.GetAttribute("SystemTime"),
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.AssumeUniversal,
                                out var t))
                            {
                                created = t;
                            }
                            reader.Read();
                            break;
                        // A later EventID overwrites an earlier one, and a signed or non-numeric
                        // token resets it to 0.
                        case "EventID":
                            // Only an exact numeric token counts.
                            if (!int.TryParse(reader.ReadElementContentAsString(),
                                NumberStyles.None, CultureInfo.InvariantCulture, out eventId))
                            {
                                eventId = 0;
                            }
                            break;
                        case "Level":
                            var levelText = reader.ReadElementContentAsString();
                            if (int.TryParse(levelText, NumberStyles.None,
                                CultureInfo.InvariantCulture, out var l) && level == 0)
                            {
                                // First occurrence only.
                                level = l;
                            }
                            break;
                        // The same holds for EventRecordID. An unparsed ID of 0 matters to
                        // OwnServiceEvents, which removes duplicates by record ID.
                        case "EventRecordID":
                            // Only an exact numeric token counts.
                            if (!long.TryParse(reader.ReadElementContentAsString(),
                                NumberStyles.None, CultureInfo.InvariantCulture, out recordId))
                            {
                                recordId = 0;
                            }
                            break;
                        // Values are appended in document order whether named or not, so
                        // index-based readers such as ExitCode and ToPowerSessionEvents depend on
                        // each provider's field order.
                        case "Data": // anonymous index or named
                            data.Add(reader.ReadElementContentAsString());
                            break;
                        case "Binary":
                            serviceKey = DecodeServiceKey(reader.ReadElementContentAsString());
                            break;
                        case "Message":
                            message = reader.ReadElementContentAsString();
                            break;
                        default:
                            reader.Read();
                            break;
                    }
                }
                // An event is added even when none of these fields appeared, with empty strings,
                // zeros and a null time.
                result.Add(new WindowsEvent(log, provider, eventId, level, created, recordId, data, serviceKey, message));
            }
        }
        catch (XmlException)
        {
            // Truncated tail on the size cap; records already parsed stand.
        }
        // An XmlException ends the whole parse, and the event being read when it occurred is not
        // added.
        return result;
    }

    /// <summary>
    /// Converts hex to bytes, decodes an even byte count as little-endian UTF-16, trims trailing
    /// NULs and cuts at the first inner NUL. The result is kept only when it is made of ASCII
    /// letters, digits, "-", "." and "_"; otherwise, and for malformed hex, the result is "".
    /// Example: the hex of UTF-16 "svc" followed by NULs yields "svc".
    /// </summary>
    private static string DecodeServiceKey(string hex)
    {
        try
        {
            var bytes = Convert.FromHexString(hex.Trim());
            var text = Encoding.Unicode.GetString(bytes, 0, bytes.Length & ~1).TrimEnd('\0');
            var stop = text.IndexOf('\0');
            if (stop >= 0)
            {
                text = text[..stop];
            }
            return text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') ? text : "";
        }
        catch (FormatException)
        {
            return "";
        }
    }

    /// <summary>A record is ours when its decoded service key or the 7040 service-key field
    /// equals a governed service key, or any data value contains the product name.</summary>
    public static WindowsEvent[] OwnServiceEvents(
        IEnumerable<WindowsEvent> events,
        IReadOnlySet<string> serviceKeys) => events
        .Where(e => serviceKeys.Contains(e.ServiceKey)
            || (e.EventId == 7040 && e.Data.Count > 3 && serviceKeys.Contains(e.Data[3]))
            || e.Data.Any(d => d.Contains("DallaRen", StringComparison.OrdinalIgnoreCase)))
        .DistinctBy(e => e.RecordId)
        .OrderByDescending(e => e.At)
        .ToArray();

    /// <summary>
    /// For rows from ParseWslList, Version is always 1 or 2 and State is one of the mapped words or
    /// "Unknown".
    /// </summary>
    public sealed record WslDistribution(string Name, string State, int? Version, bool Default);

    /// <summary><c>wsl --list --verbose</c>: the header line is skipped and each row is split
    /// into marker, name, state and version; state values map onto a known vocabulary.</summary>
    public static IReadOnlyList<WslDistribution> ParseWslList(byte[] output)
    {
        // The shared codec picks the text encoding. NUL characters are then removed and the first
        // line, the header, is skipped.
        var (text, _) = DiagnosticTextCodec.Decode(output);
        var rows = new List<WslDistribution>();
        foreach (var raw in text.Replace("\0", "").Split('\n').Skip(1))
        {
            var line = raw.TrimEnd('\r');
            if (line.Trim().Length == 0)
            {
                continue;
            }
            // The default distribution is marked with a leading '*'.
            var defaultDistro = line.TrimStart().StartsWith('*');
            var cleaned = line.Trim().TrimStart('*');
            // Example: "* Ubuntu   Running   2" gives name "Ubuntu", state "Running", version 2
            // and Default true. A multi-word state is rejoined from the middle columns.
            var parts = cleaned.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // A row is ignored when it has fewer than three columns or a dash-led name or state,
            // or when its last column is not exactly 1 or 2.
            if (parts.Length < 3 || parts[0].StartsWith('-') || parts[1].StartsWith('-'))
            {
                continue;
            }
            if (!int.TryParse(parts[^1], NumberStyles.None, CultureInfo.InvariantCulture, out var version)
                || version is not (1 or 2))
            {
                continue;
            }
            var state = string.Join(' ', parts[1..^1]);
            rows.Add(new WslDistribution(parts[0], MapWslState(state), version, defaultDistro));
        }
        return rows;
    }

    /// <summary>
    /// Compares the lowercased state with English and localized forms; anything else becomes
    /// "Unknown".
    /// </summary>
    private static string MapWslState(string state) => state.ToLowerInvariant() switch
    {
        "running" or "正在运行" or "運行中" or "執行中" => "Running",
        "stopped" or "已停止" or "已停止運行" => "Stopped",
        "正在安装" or "installing" => "Installing",
        "正在转换" or "converting" => "Converting",
        "正在卸载" or "uninstalling" => "Uninstalling",
        _ => "Unknown",
    };

    /// <summary>Exact distribution names only (`wsl -l -q`), for the fixed-name console probe.</summary>
    public static IReadOnlyList<string> ParseWslNames(byte[] output)
    {
        // Unlike the verbose list, no header line is skipped here: every non-empty trimmed line is
        // taken as a name.
        var (text, _) = DiagnosticTextCodec.Decode(output);
        return text.Replace("\0", "")
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToArray();
    }

    public sealed record ScheduledTaskState(
        string Status,
        string LastRun,
        string LastResult,
        string NextRun);

    /// <summary><c>schtasks /Query /V /FO CSV</c>: the first detail line is parsed as quoted CSV
    /// into status, last run, last result and next run.</summary>
    public static ScheduledTaskState? ParseSchtasksCsv(string csv)
    {
        // Empty lines are removed first, so the header is the first non-empty line and only the
        // line after it is parsed. Fewer than seven columns gives null. Columns map by position: 3
        // is status, 5 last run, 6 last result and 2 next run.
        var lines = csv.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2)
        {
            return null;
        }
        var cols = SplitCsv(lines[1]);
        if (cols.Count < 7)
        {
            return null;
        }
        return new ScheduledTaskState(TaskStatus(cols[3]), cols[5], cols[6], cols[2]);
    }

    /// <summary>
    /// Known English and localized statuses map to English words; any other status is returned
    /// trimmed.
    /// </summary>
    private static string TaskStatus(string status) => status.Trim() switch
    {
        "Ready" or "就绪" => "Ready",
        "Running" or "正在运行" => "Running",
        "Disabled" or "已禁用" => "Disabled",
        "Queued" => "Queued",
        var other => other,
    };

    /// <summary>
    /// Splits on commas outside quotes, and a doubled quote inside quotes adds one literal quote.
    /// Example: "a","b,c","d""e" gives a | b,c | d"e. An empty line gives one empty column.
    /// </summary>
    private static List<string> SplitCsv(string line)
    {
        var cols = new List<string>();
        var sb = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = false;
                }
                else
                {
                    sb.Append(c);
                }
            }
            else if (c == '"')
            {
                quoted = true;
            }
            else if (c == ',')
            {
                cols.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }
        cols.Add(sb.ToString());
        return cols;
    }

    public sealed record TcpListenerRow(
        string Address,
        int Port,
        int ProcessId,
        string Process,
        string ProcessPath);

    public sealed record PortConflict(
        int Port,
        string Address,
        int ProcessId,
        string Process,
        string ExpectedOwner,
        bool Conflict);

    /// <summary>Listener/owner intersection: listeners on the device service ports must belong to
    /// the device service, listeners on backend ports to a WSL forwarder; any other owner is
    /// reported as a conflict.</summary>
    public static IReadOnlyList<PortConflict> AnalyzePorts(
        IReadOnlyList<TcpListenerRow> listeners,
        int? deviceServicePid,
        IEnumerable<int> backendPorts)
    {
        // Adds one row for every listener on each watched port, whether owned or not. Conflict is
        // the negation of the ownership test.
        var result = new List<PortConflict>();
        foreach (var expected in DeviceServicePorts)
        {
            foreach (var l in listeners.Where(l => l.Port == expected))
            {
                // A listener counts as owned when its PID equals deviceServicePid (when that is
                // known) or its process name is device_service, ignoring case.
                var mine = deviceServicePid is { } p && l.ProcessId == p
                    || string.Equals(l.Process, "device_service", StringComparison.OrdinalIgnoreCase);
                result.Add(new PortConflict(expected, l.Address, l.ProcessId, l.Process, "DallaRenDeviceService", !mine));
            }
        }
        // A port that is in both DeviceServicePorts and backendPorts yields two rows per listener,
        // one for each expected owner.
        foreach (var port in backendPorts.Distinct())
        {
            foreach (var l in listeners.Where(l => l.Port == port))
            {
                var forwarder = WslForwarders.Any(n => string.Equals(l.Process, n, StringComparison.OrdinalIgnoreCase));
                result.Add(new PortConflict(port, l.Address, l.ProcessId, l.Process, "wsl-forwarder", !forwarder));
            }
        }
        // Rows sort by port, then by address text in ordinal order.
        return result.OrderBy(r => r.Port).ThenBy(r => r.Address, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Process names accepted as a WSL forwarder, compared ignoring case.
    /// </summary>
    private static readonly string[] WslForwarders = ["wslrelay", "wslhost", "vmmem", "vmmemWSL", "svchost", "wslservice"];

    /// <summary>Test seam for one GetExtendedTcpTable call, leaving the required size in
    /// <paramref name="size"/> on 122/ERROR_INSUFFICIENT_BUFFER and returning its result code.</summary>
    public delegate uint ListenerTableCall(byte[]? buffer, ref int size);

    /// <summary>Retries with a buffer of the reported size while the call answers 122 with a
    /// positive size.  Any other non-zero result, or running out of retries, yields null; the
    /// snapshot is never known to be empty in that case.</summary>
    public const int ListenerTableAttempts = 4;

    /// <summary>
    /// Makes at most ListenerTableAttempts + 1 calls, the first with a null buffer and size 0.
    /// Example: the first call answers 122 with size 100, so a 100-byte buffer is allocated, and
    /// when the second call returns 0 that buffer is returned. A 0 on the very first call returns
    /// null, since no buffer exists yet.
    /// </summary>
    public static byte[]? FetchListenerTable(ListenerTableCall call)
    {
        var size = 0;
        byte[]? buffer = null;
        for (var attempt = 0; attempt <= ListenerTableAttempts; attempt++)
        {
            var result = call(buffer, ref size);
            if (result == 0)
            {
                return buffer;
            }
            // Any other error code, or 122 without a positive size, stops at once.
            if (result != 122 || size <= 0)
            {
                return null;
            }
            buffer = new byte[size];
        }
        return null;
    }

    /// <summary>Parses one owner-pid IPv4 (row=24 bytes) or IPv6 (row=56 bytes) snapshot into
    /// (formatted address, typed port, owner pid) triples, before any owner/path resolution.
    /// Fails closed: a table that does not fit its declared row count in full yields null.</summary>
    public static IReadOnlyList<(string Address, int Port, int Pid)>? ParseListenerTable(byte[] table, bool ipv6)
    {
        // The first four bytes hold the row count in machine byte order. The bound is computed in
        // long so a huge count cannot overflow; for example, two IPv4 rows need 4 + 48 = 52 bytes.
        if (table.Length < 4)
        {
            return null;
        }
        var rows = BitConverter.ToInt32(table, 0);
        var row = ipv6 ? 56 : 24;
        if (rows < 0 || 4L + (long)rows * row > table.Length)
        {
            return null;
        }
        var result = new List<(string, int, int)>(rows);
        for (var i = 0; i < rows; i++)
        {
            // Row layout used here: IPv4 has its address at +4 (4 bytes), port at +8 and owner PID
            // at +20; IPv6 has its address at +0 (16 bytes), port at +20 and PID at +52.
            var offset = 4 + (i * row);
            var portOffset = offset + (ipv6 ? 20 : 8);
            // The port is carried in network order in the first two bytes of its DWORD field.
            var port = (table[portOffset] << 8) | table[portOffset + 1];
            var owner = BitConverter.ToInt32(table, offset + (ipv6 ? 52 : 20));
            // IPv6 text is wrapped in brackets, e.g. "[::]"; IPv4 stays in plain dotted form.
            var address = ipv6
                ? "[" + new IPAddress(table.AsSpan(offset, 16)) + "]"
                : new IPAddress(table.AsSpan(offset + 4, 4)).ToString();
            result.Add((address, port, owner));
        }
        return result;
    }
}
