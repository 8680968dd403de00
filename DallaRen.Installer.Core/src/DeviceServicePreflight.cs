using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace DallaRen.Installer;

public static class DeviceServicePreflight
{
    // Each code names the condition (never a device status, credential,
    // build step, or log tail); details carry paths, PIDs, and port strings.
    public const string RuntimeOwnedElsewhere = "DEVICE_RUNTIME_OWNED_ELSEWHERE";
    public const string PortInUse = "DEVICE_SERVICE_PORT_IN_USE";
    public const string InspectionFailed = "DEVICE_SERVICE_PREFLIGHT_FAILED";

    // The runtime lock the device service holds while it runs.
    public const string RuntimeLockName = @"Global\DallaRen.DeviceService.Runtime";

    private const int DetailLimit = 1024;

    public static bool IsCode(string code) =>
        code == RuntimeOwnedElsewhere || code == PortInUse || code == InspectionFailed;

    public static string TitleKey(string code) => code switch
    {
        RuntimeOwnedElsewhere => "installerNativeDeviceRuntimeTitle",
        PortInUse => "installerNativeDevicePortsTitle",
        _ => "installerNativeDevicePreflightTitle",
    };

    public static string HelpKey(string code) => code switch
    {
        RuntimeOwnedElsewhere => "installerNativeDeviceRuntimeHelp",
        PortInUse => "installerNativeDevicePortsHelp",
        _ => "installerNativeDevicePreflightHelp",
    };

    private static readonly string[] ListenerKeys =
        ["GRPC_PORT", "DEVICE_SERVICE_HTTP_PORT", "DEVICE_SERVICE_HTTP_BIND", "DEVICE_SERVICE_PROVISIONING_ENABLED"];

    // The shipped [environment] values, used when the configuration file
    // is absent.
    public static readonly IReadOnlyDictionary<string, string> ShippedEnvironment = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["DEVICE_SERVICE_CLI_UI"] = "off",
        ["DEVICE_SERVICE_PROVISIONING_ENABLED"] = "false",
        ["DEVICE_SERVICE_PROVISIONING_AP"] = "false",
        ["DEVICE_SERVICE_HTTP_BIND"] = "127.0.0.1",
    };

    /// <summary>
    /// Reads the flat [environment] section of a TOML configuration. Returns
    /// null when a listener key carries an unsupported value (unterminated
    /// quote, escapes, trailing text, or an unquoted value with other
    /// characters); other keys and sections stay ignored, and values get no
    /// escape processing.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadEnvironment(string toml)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var section = "";
        foreach (var raw in toml.Replace("\r\n", "\n").Split('\n'))
        {
            // Trim() leaves a byte order mark in place, so without TrimStart a BOM-prefixed first
            // header would not start with '['.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            if (line[0] == '[')
            {
                var close = line.IndexOf(']');
                // A header with no ']' resets the section to "", so its keys are ignored rather
                // than filed under the previous section.
                section = close > 0 ? line[1..close].Trim() : "";
                continue;
            }
            if (section != "environment")
            {
                continue;
            }
            var equals = line.IndexOf('=');
            // Skips lines with no '=' or with nothing before it.
            if (equals <= 0)
            {
                continue;
            }
            // A repeated key overwrites the earlier value, so the last occurrence wins.
            var key = line[..equals].Trim().Trim('"', '\'');
            var value = Value(line[(equals + 1)..].Trim());
            if (value is not null)
            {
                values[key] = value;
                continue;
            }
            // An unsupported value matters only for the checker's own keys;
            // there it skips the check.
            if (((ReadOnlySpan<string>)ListenerKeys).Contains(key, StringComparer.Ordinal))
            {
                // Null makes EffectiveListeners return null, which Classify reports as an
                // unreadable configuration.
                return null!;
            }
        }

        static string? Value(string raw)
        {
            // A lone quote character is too short to be quoted and falls through to the bare
            // check, where it is rejected.
            if (raw.Length >= 2 && (raw[0] == '"' || raw[0] == '\''))
            {
                var close = raw.IndexOf(raw[0], 1);
                if (close < 0)
                {
                    return null;
                }
                var rest = raw[(close + 1)..].Trim();
                // Only a comment may follow the closing quote; "'1' x" is rejected.
                if (rest.Length > 0 && rest[0] != '#')
                {
                    return null;
                }
                var value = raw[1..close];
                // Double-quoted values with a backslash are refused because escapes are not
                // decoded; single-quoted ones are literal and pass as written.
                return raw[0] == '"' && value.Contains('\\') ? null : value;
            }
            var hash = raw.IndexOf('#');
            var bare = (hash >= 0 ? raw[..hash] : raw).Trim();
            // For example, "50051 # grpc" yields "50051", while an empty value or "a b" yields
            // null.
            return bare.Length > 0 &&
                bare.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or ',' or '-' or '.' or '_') ?
                bare : null;
        }
        return values;
    }

    /// <summary>
    /// The service's own parse: values are trimmed, the ports default to
    /// 50051 (gRPC) and 18080 (HTTP), and the HTTP bind address must be an
    /// IP address (brackets allowed). Provisioning adds port 80 only when
    /// enabled with "true". Null when a port or the bind address does not
    /// parse.
    /// </summary>
    public static IReadOnlyList<DeviceServiceListener> Listeners(IReadOnlyDictionary<string, string> environment)
    {
        // The fallback applies only to an absent key; a present but blank value stays "" and fails
        // TryParsePort, giving null.
        string Get(string key, string fallback) =>
            environment.TryGetValue(key, out var value) ? value.Trim() : fallback;
        if (!TryParsePort(Get("GRPC_PORT", "50051"), out var grpcPort) ||
            !TryParsePort(Get("DEVICE_SERVICE_HTTP_PORT", "18080"), out var httpPort))
        {
            return null!;
        }
        var bind = Get("DEVICE_SERVICE_HTTP_BIND", "0.0.0.0");
        // The brackets are trimmed only for parsing; the listener keeps the text as written, and
        // Overlaps trims again.
        if (!IPAddress.TryParse(bind.Trim('[', ']'), out _))
        {
            return null!;
        }
        var listeners = new List<DeviceServiceListener>
        {
            new("grpc", "0.0.0.0", grpcPort),
            new("http", bind, httpPort),
        };
        // The only provisioning value with an authorized meaning is "true";
        // any other value simply leaves that child off.
        if (Get("DEVICE_SERVICE_PROVISIONING_ENABLED", "false").Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            listeners.Add(new DeviceServiceListener("provisioning", "0.0.0.0", 80));
        }
        return listeners;
    }

    /// <summary>
    /// The listeners a (re)start binds: those of the configuration's flat
    /// [environment] section, or of the shipped values when the
    /// configuration file is absent. Null when the configuration is not
    /// supported.
    /// </summary>
    public static IReadOnlyList<DeviceServiceListener> EffectiveListeners(string configText) =>
        configText is null
            ? Listeners(ShippedEnvironment)
            : ReadEnvironment(configText) is { } environment ? Listeners(environment) : null!;

    // Owned processes are the pinned service process and, in session mode,
    // the processes running the recorded binary. A held runtime lock without
    // an owned process belongs to another runtime; otherwise the planned
    // listeners are checked against the listener table.
    public static DevicePreflightResult Classify(DevicePreflightFacts facts)
    {
        var owned = new HashSet<int>();
        if (facts.ServiceProcessId > 0)
        {
            owned.Add(facts.ServiceProcessId);
        }
        // In session mode, processes running the recorded binary are ours too.
        if (facts.RuntimeMode == "session" && facts.BinaryPath.Length > 0 && facts.Processes is not null)
        {
            foreach (var process in facts.Processes.Where(p => SamePath(p.Image, facts.BinaryPath)))
            {
                owned.Add(process.ProcessId);
            }
        }

        // RuntimeLock 0 means free, 1 means held, and any other value means the lock could not be
        // inspected.
        switch (facts.RuntimeLock)
        {
            case not (0 or 1):
                return new DevicePreflightResult(
                    InspectionFailed,
                    "runtime lock " + RuntimeLockName + ": inspection failed",
                    false, 0, 0);
            // A held lock with at least one owned process counts as this service's own and falls
            // through to the port check.
            case 1 when owned.Count == 0:
            {
                // A held lock without an owned process belongs to another
                // runtime; port conflicts are added when both the listeners
                // and the listener table are known.
                if (facts.Processes is null)
                {
                    return new DevicePreflightResult(
                        InspectionFailed,
                        "runtime lock " + RuntimeLockName + " is held; processes: inspection failed",
                        false, 0, 0);
                }
                var lines = new List<string> { "runtime lock " + RuntimeLockName + " is held by a device runtime DallaRen does not own" };
                lines.AddRange(facts.Processes.Select(p => "process: " + Holder(p.Name, p.ProcessId, p.Image)));
                var readable = facts.Listeners is not null && facts.Table is not null;
                // Owned is empty here, so every matching row counts as a conflict.
                var conflicts = readable ? Conflicts(facts.Listeners!, facts.Table!, owned) : new List<string>();
                lines.AddRange(conflicts);
                return new DevicePreflightResult(
                    RuntimeOwnedElsewhere,
                    Bounded(lines),
                    readable,
                    facts.Listeners?.Count ?? 0,
                    conflicts.Count);
            }
            default:
                if (facts.Listeners is null)
                {
                    // An empty code means nothing blocks; an unsupported configuration only skips
                    // the port check.
                    return new DevicePreflightResult(
                        "",
                        "device service configuration unreadable: ports not checked",
                        false, 0, 0);
                }
                if (facts.Table is null)
                {
                    return new DevicePreflightResult(
                        InspectionFailed,
                        "listener table: inspection failed",
                        false, facts.Listeners.Count, 0);
                }

                // Sockets held by owned processes are excluded, so a restart does not collide with
                // the running service itself.
                var portConflicts = Conflicts(facts.Listeners, facts.Table, owned);
                return new DevicePreflightResult(
                    portConflicts.Count == 0 ? "" : PortInUse,
                    Bounded(portConflicts),
                    true,
                    facts.Listeners.Count,
                    portConflicts.Count);
        }
    }

    private static List<string> Conflicts(
        IReadOnlyList<DeviceServiceListener> listeners,
        IReadOnlyList<DiagnosticSources.TcpListenerRow> table,
        IReadOnlySet<int> owned)
    {
        var lines = new List<string>();
        foreach (var listener in listeners)
        {
            foreach (var held in table
                .Where(r => r.Port == listener.Port &&
                    !owned.Contains(r.ProcessId) &&
                    Overlaps(listener.Address, r.Address))
                .DistinctBy(r => r.ProcessId))
            {
                lines.Add($"{listener.Port.ToString(CultureInfo.InvariantCulture)}/tcp {listener.Address} held by {Holder(held.Process, held.ProcessId, held.ProcessPath)}");
            }
        }
        return lines;
    }

    /// <summary>
    /// Two bound sockets collide only with the same port and an overlapping
    /// address set. An unspecified (wildcard) address overlaps everything; a
    /// mapped IPv6 address is its IPv4 form; a full address overlaps only an
    /// identical peer. An address that does not parse is treated as
    /// overlapping.
    /// </summary>
    public static bool Overlaps(string planned, string held)
    {
        if (!IPAddress.TryParse(planned.Trim('[', ']'), out var left) ||
            !IPAddress.TryParse(held.Trim('[', ']'), out var right))
        {
            // An unparsable address is treated as overlapping, which reports a possible conflict
            // rather than missing one.
            return true;
        }
        if (IPAddress.Any.Equals(left) || IPAddress.IPv6Any.Equals(left) ||
            IPAddress.Any.Equals(right) || IPAddress.IPv6Any.Equals(right))
        {
            return true;
        }
        static IPAddress Canonical(IPAddress address) =>
            address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        return Canonical(left).Equals(Canonical(right));
    }

    private static string Holder(string name, int processId, string image) =>
        (name.Length > 0 ? name : "an unreadable process") +
        " (PID " + processId.ToString(CultureInfo.InvariantCulture) +
        (image.Length > 0 ? ", " + image : "") + ")";

    private static bool SamePath(string left, string right)
    {
        try
        {
            return left.Length > 0 && right.Length > 0 &&
                string.Equals(Path.GetFullPath(left).TrimEnd('\\'), Path.GetFullPath(right).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private static string Bounded(IEnumerable<string> lines)
    {
        var text = string.Join("\n", lines.Distinct(StringComparer.Ordinal));
        // Identical lines are merged, then the text is cut at 1024 characters, which can end
        // mid-line.
        return text.Length <= DetailLimit ? text : text[..DetailLimit];
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators; 0 and anything above 65535 fail.
    /// </summary>
    internal static bool TryParsePort(string value, out int port) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out port) &&
        port is > 0 and <= 65535;
}
