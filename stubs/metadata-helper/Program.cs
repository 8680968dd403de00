// Stand-in for metadata-helper.exe, the product's separate release helper (a Go program) that is not here.
// It speaks the contract of HelperProtocol and OnlinePreparationController: one JSON request on stdin, closed to
// end it; answers as JSON lines on stdout ("channel", "progress", "error" with "CODE: text", "result"); exit 0
// on success, 1 after an error line. Releases come from the folder DALLAREN_RELEASE_DIR names: one subfolder
// per channel holding release.json {"version", "installer" (a file name in that subfolder), optional
// "arguments" and "execution"} and the installer itself. Nothing is downloaded.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var sequence = 0;
void Write(object line) => Console.Out.WriteLine(JsonSerializer.Serialize(line));
void Progress(string stage, int percent) => Write(new { type = "progress", stage, percent, sequence = ++sequence });
int Fail(string code, string text)
{
    Write(new { type = "error", detail = code + ": " + text });
    return 1;
}
// Only the channels the bootstrap configuration lists are known; any other is refused, never probed.
bool Known(JsonElement bootstrap, string channel) =>
    bootstrap.TryGetProperty("channels", out var channels) && channels.EnumerateArray().Any(known => known.GetString() == channel);

try
{
    using var request = JsonDocument.Parse(Console.OpenStandardInput());
    var root = request.RootElement;
    var command = root.GetProperty("command").GetString();
    var config = root.GetProperty("config");
    var releases = Environment.GetEnvironmentVariable("DALLAREN_RELEASE_DIR");
    switch (command)
    {
        case "probe-channel":
        {
            // Here the config is the bootstrap configuration itself.
            var channel = root.GetProperty("channel").GetString()!;
            if (!Known(config, channel)) return Fail("UNKNOWN_CHANNEL", channel);
            if (!Directory.Exists(releases)) return Fail("DISTRIBUTION_UNREACHABLE", "DALLAREN_RELEASE_DIR=" + releases);
            Write(new { type = "channel", channel, available = File.Exists(Path.Combine(releases, channel, "release.json")) });
            return 0;
        }
        case "prepare":
        {
            // The config is OperationConfig as the app serializes it (PascalCase); without an offered choice the channel is stable.
            var channel = root.TryGetProperty("channelChoice", out var choice) && choice.GetString() is { } chosen ? chosen : "stable";
            if (!Known(config.GetProperty("Bootstrap"), channel)) return Fail("UNKNOWN_CHANNEL", channel);
            if (!Directory.Exists(releases)) return Fail("DISTRIBUTION_UNREACHABLE", "DALLAREN_RELEASE_DIR=" + releases);
            var folder = Path.GetFullPath(Path.Combine(releases, channel));
            var manifest = Path.Combine(folder, "release.json");
            if (!File.Exists(manifest)) return Fail("CHANNEL_UNAVAILABLE", channel);
            Progress("prepare", 0);
            var text = File.ReadAllText(manifest);
            var release = JsonNode.Parse(text)!;
            var version = (string)release["version"]!;
            var installer = (string)release["installer"]!;
            // Laid out in the per-user package root, keeping what metadata was read in the manifest directory.
            var target = Path.GetFullPath(Path.Combine(config.GetProperty("UserRoot").GetString()!, channel, version, Path.GetFileName(installer)));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(Path.Combine(folder, installer), target, true);
            var manifests = config.GetProperty("ManifestDirectory").GetString()!;
            Directory.CreateDirectory(manifests);
            File.WriteAllText(Path.Combine(manifests, channel + ".json"), text);
            Progress("prepare", 100);
            string sha256;
            using (var laidOut = File.OpenRead(target)) sha256 = Convert.ToHexStringLower(SHA256.HashData(laidOut));
            Progress("verify", 100);
            Write(new
            {
                type = "result", handoffPath = target, sha256,
                plan = new { version, execution = release["execution"] ?? new JsonObject { ["kind"] = "installer", ["resumeAfterRestart"] = false } },
                handoff = new { origin = folder, readyToken = Guid.NewGuid().ToString("N"), arguments = release["arguments"] ?? new JsonArray() },
                networkRoute = "local",
            });
            return 0;
        }
        default:
            return Fail("UNSUPPORTED_COMMAND", command ?? "");
    }
}
catch (Exception error)
{
    // A request or release.json it cannot read, or a layout that fails, is still answered with a code.
    return Fail("METADATA_READ_FAILED", error.Message);
}
