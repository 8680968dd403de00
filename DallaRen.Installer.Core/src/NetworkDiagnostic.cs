/*
 * Checks whether any network connection is up and adds that one-line answer to a child failure's
 * detail. ProbeAsync produces the line on the thread pool. Append puts it after a newline, or uses
 * it alone when the detail is null.
 */
using System.Net.NetworkInformation;

namespace DallaRen.Installer;

/// <summary>Adds what the machine's network looks like to a failure that may be the network's.</summary>
public static class NetworkDiagnostic
{
    public const string DownCode = "NET_DOWN";

    public static Task<string> ProbeAsync(CancellationToken cancel) => Task.Run(() =>
        NetworkInterface.GetIsNetworkAvailable()
            ? "network: connected"
            : DownCode + ": no network connection is up", cancel);

    public static async Task<DiagnosticChildFailure> ProbeAsync(DiagnosticChildFailure failure, CancellationToken cancel) =>
        Append(failure, await ProbeAsync(cancel));

    public static DiagnosticChildFailure Append(DiagnosticChildFailure failure, string probe) =>
        failure with { Detail = failure.Detail is null ? probe : failure.Detail + "\n" + probe };
}
