/*
 * Builds the queryable summary of a diagnostic export in two phases. First, each exported entry is
 * passed to Observe, which picks a handler by path prefix and format: burn/ logs are scanned line
 * by line for error patterns, journal/ and coordinator/ JSON-lines are parsed per line, and
 * target, operation and native-session JSON is parsed whole. The handlers share one bounded
 * highlight list, a recent-error list, a case-insensitive map of native attempts, and lists of
 * entry names, target states and operation states. Build should run after every entry has been
 * observed: it reads the collected entry names to rewrite log paths, and it adds more highlights
 * from system events, crashes and power overlaps before serializing everything as deep clones.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DallaRen.Installer;

/// <summary>
/// The small queryable interpretation of an export. It never decides the installed truth by itself;
/// events and logs remain beside the report as evidence.
/// </summary>
public sealed partial class DiagnosticSummary
{
    /// <summary>
    /// Once this many highlights exist, ordinary highlights are dropped. A priority highlight
    /// instead evicts the last entry, so the count stays at this cap.
    /// </summary>
    public const int MaximumHighlights = 100;

    private readonly List<JsonObject> highlights = new();
    private readonly List<JsonObject> recentErrors = new();
    /// <summary>
    /// Filled by journal, coordinator and native-session observations. The case-insensitive key
    /// makes ids that differ only in case merge into one attempt node.
    /// </summary>
    private readonly Dictionary<string, JsonObject> attempts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every entry name passed to Observe, kept in arrival order. Build uses it to point an
    /// attempt's log at a collected burn/ copy.
    /// </summary>
    private readonly List<string> collectedEntries = new();
    private readonly List<JsonObject> targetStates = new();
    private readonly List<JsonObject> operationStates = new();

    public IReadOnlyList<JsonObject> Highlights => highlights;
    /// <summary>
    /// Exposes the live attempt nodes in dictionary order. Build sorts and clones them before
    /// output.
    /// </summary>
    public IReadOnlyCollection<JsonObject> NativeAttempts => attempts.Values;
    public IReadOnlyList<JsonObject> RecentErrors => recentErrors;

    /// <summary>
    /// Matches three things: a "]e" code of three digits followed by a colon, "Error 0x", or an
    /// i399 line whose hex result is not all zeros. For example, "result: 0x0" is skipped and
    /// "result: 0x1" matches.
    /// </summary>
    [GeneratedRegex(
        @"\]e\d{3}:|Error 0x|\]i399:.*result: 0x(?!0+\b)",
        RegexOptions.CultureInvariant)]
    private static partial Regex BurnHighlight();

    /// <summary>
    /// The negative lookahead skips "MainEngineThread is returning 0" but matches "returning 1603".
    /// </summary>
    [GeneratedRegex(
        @"Error \d{4}\.|-- Installation failed|MainEngineThread is returning (?!0\b)",
        RegexOptions.CultureInvariant)]
    private static partial Regex MsiHighlight();

    /// <summary>
    /// Matches a line that starts with "Action start" and a digit, or one containing "Action start
    /// H:MM:SS: ". Such lines are remembered as context rather than highlighted.
    /// </summary>
    [GeneratedRegex(@"^Action start \d|Action start \d{1,2}:\d\d:\d\d: ", RegexOptions.CultureInvariant)]
    private static partial Regex MsiActionStart();

    [GeneratedRegex(@"Return value 3\.", RegexOptions.CultureInvariant)]
    private static partial Regex MsiReturn3();

    /// <summary>
    /// Group 1 holds the bracketed timestamp to whole seconds. Any fractional part is matched
    /// outside the group and dropped.
    /// </summary>
    [GeneratedRegex(@"\[(\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d)(?:\.\d+)?\]", RegexOptions.CultureInvariant)]
    private static partial Regex BurnTime();

    /// <summary>
    /// Records the entry name first, so even entries that fail to parse still count for log-path
    /// mapping in Build.
    /// </summary>
    public void Observe(string entry, string redacted, DiagnosticFormat format)
    {
        collectedEntries.Add(entry);
        // Target and operation files are parsed for state only. A JSON parse failure is swallowed
        // so one bad file does not stop the export.
        if (entry.StartsWith("targets/", StringComparison.Ordinal) && format == DiagnosticFormat.Json)
        {
            try
            {
                using var value = JsonDocument.Parse(redacted);
                var root = value.RootElement;
                // inspection.json yields only a product version. Other object files under
                // /operations/ yield the operation id from a nested plan, plus state and version.
                // Missing values become "".
                if (root.ValueKind == JsonValueKind.Object && entry.EndsWith("/inspection.json", StringComparison.Ordinal))
                {
                    targetStates.Add(new JsonObject
                    {
                        ["source"] = entry,
                        ["productVersion"] = Text(root, "productVersion")
                    });
                }
                else if (root.ValueKind == JsonValueKind.Object && entry.Contains("/operations/", StringComparison.Ordinal))
                {
                    // With no plan property this stays a default element, which Text treats as a
                    // non-object and so returns "".
                    var plan = root.TryGetProperty("plan", out var value_) ? value_ : default;
                    operationStates.Add(new JsonObject
                    {
                        ["source"] = entry,
                        ["operationId"] = Text(plan, "operationId"),
                        ["state"] = Text(root, "state"),
                        ["productVersion"] = Text(root, "productVersion")
                    });
                }
            }
            catch (JsonException)
            {
            }
        }
        // burn/ entries are treated as plain text whatever their format. The return stops them
        // from also being parsed as JSON lines.
        if (entry.StartsWith("burn/", StringComparison.Ordinal))
        {
            ObserveLog(entry, redacted);
            return;
        }
        if (format == DiagnosticFormat.JsonLines)
        {
            ObserveJsonLines(entry, redacted);
            return;
        }
        // Only session files ending in native-session.json under maintenance/sessions/ contribute
        // composite attempts. Other entries add nothing beyond their name.
        if (entry.StartsWith("maintenance/sessions/", StringComparison.Ordinal)
            && entry.EndsWith("native-session.json", StringComparison.Ordinal))
        {
            ObserveNativeSession(entry, redacted);
        }
    }

    /// <summary>
    /// Ordinary highlights are appended. Priority ones go to the front, so several priority calls
    /// end up in reverse call order. When the list is full, a priority call removes the last item
    /// before inserting; for example, at 100 items it removes index 99 and inserts at 0.
    /// </summary>
    private void Highlight(string at, string source, string text, bool priority = false)
    {
        if (highlights.Count >= MaximumHighlights)
        {
            if (!priority)
            {
                return;
            }
            highlights.RemoveAt(highlights.Count - 1);
        }
        var node = new JsonObject();
        // An empty or null time omits the "at" property rather than writing an empty string.
        if (!string.IsNullOrEmpty(at))
        {
            node["at"] = at;
        }
        node["source"] = source;
        // Text over 300 characters is cut to its first 300 without trimming. Shorter text is
        // trimmed.
        node["text"] = text.Length > 300 ? text[..300] : text.Trim();
        if (priority)
        {
            highlights.Insert(0, node);
        }
        else
        {
            highlights.Add(node);
        }
    }

    /// <summary>
    /// last holds the most recent action-start line. It is not cleared after use, so a later
    /// "Return value 3." with no new action start repeats the same action line.
    /// </summary>
    private void ObserveLog(string entry, string text)
    {
        string? last = null;
        foreach (var raw in text.Split('\n'))
        {
            // Removes the carriage return left by splitting CRLF text on '\n'.
            var line = raw.TrimEnd('\r');
            if (MsiActionStart().IsMatch(line))
            {
                last = line;
                continue;
            }
            var match = BurnTime().Match(line);
            var stamp = match.Success ? match.Groups[1].Value : null;
            // A "Return value 3." line emits the failing action first, then the return line. Both
            // take the timestamp from the return line, or none if it has no Burn-style stamp. Such
            // a line is not also tested against the other patterns.
            if (MsiReturn3().IsMatch(line))
            {
                if (last is not null)
                {
                    Highlight(stamp ?? "", entry, last);
                }
                Highlight(stamp ?? "", entry, line);
            }
            else if (BurnHighlight().IsMatch(line) || MsiHighlight().IsMatch(line))
            {
                Highlight(stamp ?? "", entry, line);
            }
        }
    }

    /// <summary>
    /// Only lines whose first character is '{' are parsed, so indented or blank lines are skipped.
    /// Unparsable lines are ignored individually.
    /// </summary>
    private void ObserveJsonLines(string entry, string text)
    {
        foreach (var raw in text.Split('\n'))
        {
            if (raw.Length == 0 || raw[0] != '{')
            {
                continue;
            }
            JsonElement value;
            try
            {
                using var document = JsonDocument.Parse(raw);
                // Clone lets the element outlive the disposed document it came from.
                value = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                continue;
            }
            // The prefix is checked after parsing, so lines in entries under other prefixes are
            // parsed and then discarded.
            if (entry.StartsWith("journal/", StringComparison.Ordinal))
            {
                ObserveJournal(entry, value);
            }
            else if (entry.StartsWith("coordinator/", StringComparison.Ordinal))
            {
                ObserveRequest(entry, value);
            }
        }
    }

    /// <summary>
    /// Returns strings and numbers as text, with numbers in their raw token form. A missing
    /// property, null, boolean, array or non-object parent yields "", which callers treat as
    /// absent.
    /// </summary>
    private static string Text(JsonElement value, string name)
    {
        return value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(name, out var child)
            && child.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? child.ToString()
            : "";
    }

    /// <summary>
    /// A missing data property leaves a default element, so every Text(data, …) returns "". A
    /// launch or exit without an attemptId then lands on the "unknown" attempt.
    /// </summary>
    private void ObserveJournal(string entry, JsonElement value)
    {
        var kind = Text(value, "kind");
        var level = Text(value, "lvl");
        var at = Text(value, "at");
        var data = value.TryGetProperty("data", out var dataValue) ? dataValue : default;
        switch (kind)
        {
            case "native.launch":
            {
                var attempt = Attempt(Text(data, "attemptId"));
                // A launch overwrites kind and startedAt each time it is seen for the same
                // attempt.
                attempt["kind"] = Text(data, "launchKind");
                attempt["startedAt"] = at;
                var log = Text(data, "logPath");
                if (log.Length > 0)
                {
                    attempt["log"] = log;
                }
                break;
            }
            case "native.exit":
            {
                var attempt = Attempt(Text(data, "attemptId"));
                // The exit code is stored only when it fits an Int32, and elapsed time only when
                // it fits an Int64. Otherwise the fields are left untouched.
                if (data.TryGetProperty("exitCode", out var exitCode) && exitCode.TryGetInt32(out var codeValue))
                {
                    attempt["exitCode"] = codeValue;
                }
                if (data.TryGetProperty("elapsedMs", out var elapsed) && elapsed.TryGetInt64(out var elapsedValue))
                {
                    attempt["elapsedMs"] = elapsedValue;
                }
                // The indexer returns null for a missing key, so ??= fills kind from the exit
                // event only when no launch set it.
                attempt["kind"] ??= Text(data, "launchKind");
                break;
            }
        }
        // Every warn or error entry is recorded and highlighted whatever its kind. The
        // recent-error list stops growing at 200, but highlights are still attempted.
        if (level is "warn" or "error")
        {
            // ui.feedback carries the error under `code`; process and handoff events use `errorCode`.
            var code = Text(data, "code");
            var errorCode = code.Length > 0 ? code : Text(data, "errorCode");
            if (recentErrors.Count < 200)
            {
                recentErrors.Add(new JsonObject
                {
                    ["at"] = at,
                    ["source"] = "journal",
                    ["kind"] = kind,
                    ["code"] = errorCode,
                    ["scope"] = Text(value, "scope"),
                    ["visible"] = kind == "ui.feedback" && data.TryGetProperty("visible", out var visible)
                        ? visible.ValueKind == JsonValueKind.True : null
                });
            }
            // For example, kind "ui.feedback", code "X1" and site "save" produce "ui.feedback X1
            // save". Empty parts are omitted with their spaces.
            Highlight(at, entry,
                $"{kind}{(errorCode.Length > 0 ? " " + errorCode : "")}{(Text(data, "site") is { Length: > 0 } site ? " " + site : "")}");
        }
    }

    /// <summary>
    /// Only requests whose Outcome is exactly "failed" are used. Requests from entries whose path
    /// contains "/native-" are also merged into the attempt keyed by RequestId.
    /// </summary>
    private void ObserveRequest(string entry, JsonElement value)
    {
        if (Text(value, "Outcome") != "failed")
        {
            return;
        }
        var method = Text(value, "Method");
        var errorCode = Text(value, "ErrorCode");
        var at = Text(value, "At");
        if (entry.Contains("/native-", StringComparison.Ordinal))
        {
            var attempt = Attempt(Text(value, "RequestId"));
            attempt["kind"] ??= "execute-native";
            if (value.TryGetProperty("Counters", out var counters)
                && counters.ValueKind == JsonValueKind.Object
                && counters.TryGetProperty("nativeExitCode", out var exitCode)
                && exitCode.ValueKind == JsonValueKind.Number
                && exitCode.TryGetInt64(out var raw))
            {
                // The low 32 bits are reinterpreted as a signed int. For example, 4294967295
                // becomes -1, so an unsigned native code lands in the same form as journal exit
                // codes.
                attempt["exitCode"] = unchecked((int)(uint)raw);
            }
            if (value.TryGetProperty("ElapsedMs", out var totalMs) && totalMs.TryGetInt64(out var total))
            {
                // Stored under its own key, so it never overwrites the elapsedMs that a journal
                // exit event records.
                attempt["totalElapsedMs"] = total;
            }
            if (value.TryGetProperty("Stages", out var stages)
                && stages.ValueKind == JsonValueKind.Object
                && stages.TryGetProperty("native-completion.phase", out var completionStage)
                && completionStage.ValueKind == JsonValueKind.Object
                && completionStage.TryGetProperty("ElapsedMs", out var completionMs)
                && completionMs.ValueKind == JsonValueKind.Number
                && completionMs.TryGetInt64(out var completionValue))
            {
                attempt["completionElapsedMs"] = completionValue;
            }
            attempt["outcome"] = "failed";
            var nativeLog = Text(value, "LogPath");
            if (nativeLog.Length > 0)
            {
                // The coordinator log path fills in only when no earlier observation set one. A
                // native-session file observed later still overwrites it.
                attempt["log"] ??= nativeLog;
            }
        }
        if (recentErrors.Count < 200)
        {
            recentErrors.Add(new JsonObject
            {
                ["at"] = at,
                ["source"] = "coordinator",
                ["method"] = method,
                ["code"] = errorCode,
                ["scope"] = Text(value, "Scope")
            });
        }
        Highlight(at, entry, $"request {method} failed{(errorCode.Length > 0 ? " " + errorCode : "")}");
    }

    /// <summary>
    /// The attempt id comes from attemptId, falling back to "compose-" plus sessionId, or just
    /// "compose-" when both are missing. Kind is always forced to composite-native, and state is
    /// read from the nested native object.
    /// </summary>
    private void ObserveNativeSession(string entry, string text)
    {
        try
        {
            using var value = JsonDocument.Parse(text);
            var root = value.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            var native = root.TryGetProperty("native", out var child) ? child : default;
            var identifier = Text(root, "attemptId");
            identifier = string.IsNullOrEmpty(identifier) ? "compose-" + Text(root, "sessionId") : identifier;
            var attempt = Attempt(identifier);
            attempt["kind"] = "composite-native";
            attempt["state"] = Text(native, "state");
            if (native.ValueKind == JsonValueKind.Object
                && native.TryGetProperty("exitCode", out var exitCode)
                && exitCode.ValueKind == JsonValueKind.Number
                && exitCode.TryGetInt32(out var codeValue))
            {
                attempt["exitCode"] = codeValue;
            }
            var log = Text(root, "logPath");
            if (log.Length > 0)
            {
                attempt["log"] = log;
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Returns the live node, which callers mutate in place. Empty ids collapse into a single
    /// "unknown" attempt.
    /// </summary>
    private JsonObject Attempt(string id)
    {
        if (id.Length == 0)
        {
            id = "unknown";
        }
        if (!attempts.TryGetValue(id, out var node))
        {
            attempts[id] = node = new JsonObject { ["attemptId"] = id };
        }
        return node;
    }

    /// <summary>
    /// Assembles the report object. Build also appends highlights to the shared list as it goes,
    /// and PowerContext must run before the highlights are copied into the result.
    /// </summary>
    public JsonObject Build(
        string exportId,
        DateTimeOffset generatedAt,
        long elapsedMs,
        bool complete,
        DiagnosticUiContext context,
        SystemFacts facts,
        NativeInstallationSnapshot? native,
        JsonObject product,
        JsonObject? stack,
        JsonArray environments,
        IReadOnlyList<DiagnosticSources.PortConflict> conflicts,
        IReadOnlyDictionary<string, long> redactions)
    {
        // generatedAt keeps its own offset. An offset of +02:00, for example, gives a timeZone of
        // "UTC+02:00".
        var result = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["exportId"] = exportId,
            ["generatedAt"] = generatedAt.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
            ["timeZone"] = "UTC" + generatedAt.ToString("zzz", CultureInfo.InvariantCulture),
            ["collector"] = new JsonObject
            {
                ["process"] = context.Process,
                ["pid"] = Environment.ProcessId,
                ["elapsedMs"] = elapsedMs,
                ["complete"] = complete
            },
            ["product"] = product
        };
        if (stack is not null)
        {
            result["stack"] = stack;
        }
        if (native is not null)
        {
            // Component is a local function declared near the end of this method.
            var device = Component(native.DeviceService);
            // Matches the exact, case-sensitive service name and uses only the first match.
            var service = facts.Services.FirstOrDefault(s => s.Name == "DallaRenDeviceService");
            if (service is not null)
            {
                device["service"] = new JsonObject
                {
                    ["registered"] = service.Registered,
                    ["state"] = service.State,
                    ["win32Exit"] = service.Win32Exit,
                    ["serviceExit"] = service.ServiceExit
                };
            }
            result["native"] = new JsonObject
            {
                ["client"] = Component(native.Client),
                ["deviceService"] = device,
                ["maintenance"] = Component(native.Maintenance),
                ["errorCode"] = native.ErrorCode
            };
        }
        else
        {
            result["native"] = new JsonObject { ["errorCode"] = "NATIVE_INSPECTION_UNAVAILABLE" };
        }
        // Serialize a snapshot of the attempts and never mutate the live summary.
        var natives = new JsonArray();
        // Sorted by the startedAt text, compared ordinally and newest first. Attempts without
        // startedAt compare as "" and come last.
        foreach (var item in attempts.Values.OrderByDescending(a => a["startedAt"]?.ToString() ?? "", StringComparer.Ordinal))
        {
            // Cloned so the log rewrite below never touches the live attempt node.
            var attempt = (JsonObject)item.DeepClone();
            var log = attempt["log"]?.ToString();
            if (!string.IsNullOrEmpty(log))
            {
                // Backslashes become slashes so the file name is extracted from Windows-style
                // paths too. If a burn/ entry with that name was observed, the log points at the
                // exported copy; otherwise the original path stays.
                var attemptFile = Path.GetFileName(log.Replace('\\', '/'));
                if (collectedEntries.Contains("burn/" + attemptFile))
                {
                    attempt["log"] = "burn/" + attemptFile;
                }
            }
            natives.Add(attempt);
        }
        result["nativeAttempts"] = natives;
        result["environments"] = environments;
        result["installedTargets"] = new JsonArray(targetStates.Select(s => s.DeepClone()).ToArray());
        result["observedOperations"] = new JsonArray(operationStates.Select(s => s.DeepClone()).ToArray());
        result["system"] = SystemObject(facts);
        if (facts.Wsl is { } wsl)
        {
            result["wsl"] = new JsonObject
            {
                ["version"] = FirstLine(wsl.Version),
                ["distributions"] = new JsonArray(wsl.Distributions.Select(d => (JsonNode)new JsonObject
                {
                    ["name"] = d.Name,
                    ["state"] = d.State,
                    ["version"] = d.Version,
                    ["default"] = d.Default
                }).ToArray()),
                ["running"] = new JsonArray(wsl.Running.Select(n => (JsonNode)n).ToArray())
            };
        }
        result["services"] = new JsonArray(facts.Services.Select(s => (JsonNode)new JsonObject
        {
            ["name"] = s.Name,
            ["registered"] = s.Registered,
            ["state"] = s.State,
            ["pid"] = s.ProcessId,
            ["win32Exit"] = s.Win32Exit,
            ["serviceExit"] = s.ServiceExit,
            ["startType"] = s.StartType
        }).ToArray());
        // Written only when a task name is known. Without task details, it records the name with
        // status "unknown".
        if (facts.RuntimeTaskName.Length > 0)
        {
            result["runtimeTask"] = facts.RuntimeTask is { } task
                ? new JsonObject
                {
                    ["name"] = facts.RuntimeTaskName,
                    ["status"] = task.Status,
                    ["lastRun"] = task.LastRun,
                    ["lastResult"] = task.LastResult,
                    ["nextRun"] = task.NextRun
                }
                : new JsonObject { ["name"] = facts.RuntimeTaskName, ["status"] = "unknown" };
        }
        result["portConflicts"] = new JsonArray(conflicts.Select(c => (JsonNode)new JsonObject
        {
            ["port"] = c.Port,
            ["address"] = c.Address,
            ["pid"] = c.ProcessId,
            ["process"] = c.Process,
            ["expectedOwner"] = c.ExpectedOwner,
            ["conflict"] = c.Conflict
        }).ToArray());
        // Keep every occurrence grouped by the exact failure shape instead of letting the newest burst
        // hide an older cause.
        foreach (var group in facts.SystemEvents
            .Where(e => e.EventId is 7000 or 7009 or 7011 or 7023 or 7024 or 7031 or 7034 || e.Level is 1 or 2)
            .GroupBy(e => (e.EventId, e.ServiceKey, e.ExitCode))
            .OrderByDescending(g => g.Max(e => e.At)))
        {
            var newest = group.OrderByDescending(e => e.At).First();
            var exitText = newest.ExitCode is { } exit ? $" service-specific error {exit}" : "";
            Highlight(newest.At?.ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture) ?? "",
                "system/events-system.jsonl",
                $"SCM {group.Key.EventId} {(group.Key.ServiceKey.Length > 0 ? group.Key.ServiceKey : newest.Data.FirstOrDefault() ?? "")}{exitText}{(group.Count() > 1 ? $" (x{group.Count()})" : "")}");
        }
        // Takes at most 20 matching MsiInstaller events, in the order the collection provides.
        // Each highlight shows the event id and the first four data items.
        foreach (var entry in facts.ApplicationEvents
            .Where(e => e.Provider == "MsiInstaller"
                && e.EventId is 1033 or 1034 or 1035 or 11708
                && e.Data.Any(d => d.Contains("1603") || d.Contains("1602") || d.Contains("failed", StringComparison.OrdinalIgnoreCase)))
            .Take(20))
        {
            Highlight(entry.At?.ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture) ?? "",
                "system/events-application.jsonl",
                $"MsiInstaller {entry.EventId} {string.Join(" ", entry.Data.Take(4))}");
        }
        var crashes = DiagnosticCrashes.Summarize(facts.ApplicationEvents);
        result["crashes"] = crashes;
        // Crash highlights are added after the SCM and MSI highlights. As priority items they can
        // evict those when the list is full.
        foreach (var crash in crashes.OfType<JsonObject>())
        {
            // Crashes are pinned at the front so later entries cannot push them out of the bounded list.
            Highlight(crash["lastAt"]?.ToString(), "system/events-application.jsonl",
                $"{crash["application"]} {crash["version"]} {crash["module"]} exception={crash["exceptionCode"]} offset={crash["offset"]} (x{crash["count"]})",
                priority: true);
        }
        // Must come before the highlights are copied on the next line, because PowerContext adds
        // its own overlap highlights.
        result["power"] = PowerContext(facts, generatedAt);
        result["highlights"] = new JsonArray(highlights.Select(h => (JsonNode)h.DeepClone()).ToArray());
        // Keeps the 50 errors whose at text sorts highest ordinally. Entries without a time
        // compare as "" and sort last.
        result["recentErrors"] = new JsonArray(recentErrors.OrderByDescending(e => e["at"]?.ToString() ?? "", StringComparer.Ordinal)
            .Take(50).Select(e => (JsonNode)e.DeepClone()).ToArray());
        JsonObject Component(NativeComponent component) => new()
        {
            ["installed"] = component.Installed,
            ["version"] = component.Version,
            ["packageRevision"] = component.PackageRevision,
            ["runtimeState"] = component.RuntimeState,
            ["runtimeMode"] = component.RuntimeMode
        };
        var uiState = new JsonObject
        {
            ["page"] = context.Page,
            ["nativePhase"] = context.NativePhase,
            ["nativeMessageKey"] = context.NativeMessageKey,
            ["lastErrorCode"] = context.LastErrorCode
        };
        if (context.NativeErrorCode.Length > 0)
        {
            uiState["nativeErrorCode"] = context.NativeErrorCode;
        }
        // A zero exit code is omitted, so zero and unknown look the same in uiState.
        if (context.NativeExitCode != 0)
        {
            uiState["nativeExitCode"] = context.NativeExitCode;
        }
        if (context.NativePercent is { } percent)
        {
            uiState["nativePercent"] = percent;
        }
        if (context.NativeLogPath.Length > 0)
        {
            uiState["nativeLogPath"] = context.NativeLogPath;
        }
        if (context.LastErrorDetail.Length > 0)
        {
            uiState["lastErrorDetail"] = context.LastErrorDetail;
        }
        // operationState is written only together with a non-empty operationId.
        if (context.OperationId.Length > 0)
        {
            uiState["operationId"] = context.OperationId;
            uiState["operationState"] = context.OperationState;
        }
        if (context.CompositeState.Length > 0)
        {
            uiState["compositeState"] = context.CompositeState;
        }
        if (context.EnvironmentName.Length > 0)
        {
            uiState["environment"] = context.EnvironmentName;
        }
        result["uiState"] = uiState;
        var rulesObject = new JsonObject();
        // Rules are sorted ordinally by name so the output order does not depend on dictionary
        // order.
        foreach (var (rule, count) in redactions.OrderBy(r => r.Key, StringComparer.Ordinal))
        {
            rulesObject[rule] = count;
        }
        result["redaction"] = new JsonObject
        {
            ["rules"] = rulesObject,
            ["verified"] = true
        };
        return result;
    }

    // A reboot, hibernate or NIC sleep close to an incident is context, never invented as its cause.
    private JsonObject PowerContext(SystemFacts facts, DateTimeOffset generatedAt)
    {
        static string Local(DateTimeOffset value) => value.ToLocalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        var events = facts.PowerEvents;
        if (events is null)
        {
            // Missing power events must not look like an all-clear.
            return new JsonObject { ["status"] = "unknown" };
        }
        var windows = new List<(string Phase, DateTimeOffset Start, DateTimeOffset End)>();
        foreach (var attempt in attempts.Values)
        {
            // A window runs from startedAt to startedAt plus elapsedMs; for example, 90000 ms
            // gives a 90-second window. With no elapsedMs it runs to generatedAt, and an end
            // before the start is clamped to the start.
            if (DateTimeOffset.TryParse(attempt["startedAt"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
            {
                var ms = attempt["elapsedMs"];
                DateTimeOffset end = ms is not null && long.TryParse(ms.ToString(), CultureInfo.InvariantCulture, out var elapsed)
                    ? start.AddMilliseconds(elapsed) : generatedAt;
                windows.Add(($"native attempt {attempt["attemptId"]}", start, end < start ? start : end));
            }
        }
        // Uses the first 50 recent errors in insertion order. Only errors with a parseable time
        // and a non-empty code count, each as a zero-length window.
        foreach (var error in recentErrors.Take(50))
        {
            if (DateTimeOffset.TryParse(error["at"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
                && error["code"]?.ToString() is { Length: > 0 } code)
            {
                windows.Add(($"{error["source"]} error {code}", start, start));
            }
        }
        // Pair every enter with its following exit, and never let one unpaired marker cover the whole horizon.
        var spans = new List<(string Phase, DateTimeOffset Start, DateTimeOffset End, string Detail)>();
        DateTimeOffset? open = null;
        var openPhase = "";
        // Events are processed in time order. A second enter before any exit replaces the open
        // one, so the earlier enter is dropped. An exit with nothing open, and any other kind of
        // event, becomes an instant span under its own kind.
        foreach (var power in events.Where(e => e.At is not null).OrderBy(e => e.At))
        {
            if (power.Kind is "standby-enter" or "sleep-enter")
            {
                open = power.At;
                // Keeps the prefix before the hyphen, giving "standby" or "sleep" as the span
                // phase.
                openPhase = power.Kind[..power.Kind.IndexOf('-')];
            }
            else if (power.Kind is "standby-exit" or "sleep-exit" && open is not null)
            {
                spans.Add((openPhase, open.Value, power.At!.Value, power.Reason));
                open = null;
            }
            else
            {
                spans.Add((power.Kind, power.At!.Value, power.At!.Value, power.Reason));
            }
        }
        if (open is not null)
        {
            // An enter with no exit is recorded as an instant at its start rather than stretched
            // to the present.
            spans.Add((openPhase, open.Value, open.Value, ""));
        }
        var margin = TimeSpan.FromMinutes(1);
        var count = 0;
        foreach (var span in spans.OrderByDescending(s => s.End))
        {
            // Windows are widened by one minute on each side, and only the first matching window
            // is named. For example, a sleep span ending 30 seconds before a coded error still
            // matches that error.
            var match = windows.FirstOrDefault(w => span.Start <= w.End + margin && span.End >= w.Start - margin);
            // At most 20 overlaps are highlighted and counted, so overlapping never exceeds 20.
            if (match.Phase is not null && count < 20)
            {
                count++;
                Highlight(Local(span.End), "system/events-power.jsonl",
                    $"{span.Phase}{(span.End > span.Start ? " " + Local(span.Start) + " to " + Local(span.End) : "")} overlaps {match.Phase} (environmental context, not a cause)");
            }
        }
        return new JsonObject
        {
            ["status"] = "collected",
            ["events"] = events.Count,
            ["overlapping"] = count
        };
    }

    private static string FirstLine(string text)
    {
        // Returns the first non-blank line, trimmed, or "" when every line is blank.
        return text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
    }

    private static JsonObject SystemObject(SystemFacts facts)
    {
        var node = new JsonObject();
        if (facts.Os is { } os)
        {
            // The OS string is composed as "ProductName DisplayVersion 10.0.Build.UBR", with "?"
            // when UBR is unknown. Trim only removes the outer spaces left by empty leading or
            // trailing parts.
            node["os"] = $"{os.ProductName} {os.DisplayVersion} 10.0.{os.CurrentBuild}.{os.Ubr?.ToString(CultureInfo.InvariantCulture) ?? "?"}".Trim();
            node["edition"] = os.EditionId;
            node["architecture"] = os.Architecture;
            node["uiLanguage"] = os.UiLanguage;
            node["uptimeHours"] = os.UptimeHours;
        }
        // Each optional fact section is written only when collected. Disks are always written, as
        // an array that may be empty.
        if (facts.PendingReboot is { } reboot)
        {
            node["pendingReboot"] = new JsonObject
            {
                ["cbs"] = reboot.Cbs,
                ["windowsUpdate"] = reboot.WindowsUpdate,
                ["fileRenames"] = reboot.FileRenames
            };
        }
        node["smartAppControl"] = facts.SmartAppControl;
        if (facts.Cpu is { } cpu)
        {
            node["cpu"] = new JsonObject { ["name"] = cpu.Name, ["cores"] = cpu.Cores, ["logical"] = cpu.Logical };
        }
        if (facts.Memory is { } memory)
        {
            node["memory"] = new JsonObject { ["totalGiB"] = memory.TotalGiB, ["availableGiB"] = memory.AvailableGiB };
        }
        node["disks"] = new JsonArray(facts.Disks.Select(d => (JsonNode)new JsonObject
        {
            ["root"] = d.Root,
            ["fs"] = d.FileSystem,
            ["totalGiB"] = d.TotalGiB,
            ["freeGiB"] = d.FreeGiB,
            ["roles"] = new JsonArray(d.Roles.Select(r => (JsonNode)r).ToArray())
        }).ToArray());
        if (facts.Proxy is { } proxy)
        {
            node["proxy"] = new JsonObject
            {
                ["winhttp"] = proxy.WinHttp,
                ["user"] = proxy.User,
                ["autoConfig"] = proxy.AutoConfig,
                ["autoDetect"] = proxy.AutoDetect,
                ["envVars"] = new JsonArray(proxy.EnvironmentVariables.Select(v => (JsonNode)v).ToArray())
            };
        }
        return node;
    }
}
