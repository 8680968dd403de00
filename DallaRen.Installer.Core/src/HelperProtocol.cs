using System.Diagnostics;
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>
/// Speaks to the release helper: one JSON request on stdin, closed to end it, then one JSON object
/// per stdout line: "progress", "error" or "result".
/// </summary>
public static class HelperProtocol
{
    public sealed record Result(string HandoffPath, string Sha256, Go.Plan Plan, Go.Handoff Handoff, string? NetworkRoute = null)
    {
        public byte[] Sha256Bytes => Convert.FromHexString(Sha256);
    }

    public static async Task<Result> RunAsync(Process helper, MetadataCommand command, Action<SetupProgressMessage> progress)
    {
        // Drained alongside stdout so the helper can never stall on a full stderr pipe.
        var stderr = helper.StandardError.ReadToEndAsync();
        await helper.StandardInput.WriteAsync(JsonSerializer.Serialize(command, Go.Json));
        helper.StandardInput.Close();
        Result? result = null;
        string? failure = null;
        string? line;
        while ((line = await helper.StandardOutput.ReadLineAsync()) is not null)
        {
            if (line.Length > 1048576) throw new InvalidDataException("METADATA_HELPER_RESPONSE_TOO_LARGE");
            using var response = JsonDocument.Parse(line);
            var root = response.RootElement;
            switch (root.GetProperty("type").GetString())
            {
                case "progress":
                    progress(root.Deserialize<SetupProgressMessage>(Go.Json)!);
                    break;
                case "result":
                    result = root.Deserialize<Result>(Go.Json);
                    break;
                case "error":
                    failure = root.GetProperty("detail").GetString();
                    break;
                default:
                    throw new InvalidDataException("INVALID_METADATA_HELPER_RESPONSE");
            }
        }
        await stderr;
        await helper.WaitForExitAsync();
        // The helper's own detail ("CODE: text") is what the failure is classified by.
        if (failure is not null) throw new IOException(failure);
        return helper.ExitCode == 0 && result is not null
            ? result
            : throw new IOException("METADATA_HELPER_FAILED: exit " + helper.ExitCode);
    }
}
