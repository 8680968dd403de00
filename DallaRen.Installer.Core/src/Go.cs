using System.Text.Json;
using System.Text.Json.Serialization;

namespace DallaRen.Installer;

/// <summary>The shapes the release helper (a Go program) writes for a prepared release.</summary>
public static class Go
{
    /// <summary>Names the helper's launch contract uses for how the prepared installer starts.</summary>
    public static class Kernel32Restart
    {
        public enum ProcessKind
        {
            /// <summary>A maintenance installer setup can launch itself.</summary>
            Installer = 0,
            /// <summary>An installer that needs a newer setup's bootstrapper to start it.</summary>
            EmbeddedBootstrapper = 1,
        }
    }

    public sealed record Execution(Kernel32Restart.ProcessKind Kind, bool ResumeAfterRestart = false);

    public sealed record Plan(string Version, Execution Execution);

    /// <summary>Where the release came from, the token whose event the installer signals, and its own arguments.</summary>
    public sealed record Handoff(string Origin, string ReadyToken, string[] Arguments);

    /// <summary>camelCase names and kebab-case enum values, as the helper writes them.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.KebabCaseLower) },
    };
}
