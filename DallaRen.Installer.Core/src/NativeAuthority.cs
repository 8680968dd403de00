namespace DallaRen.Installer;

/// <summary>Reads what the native side's failure codes say about the network.</summary>
public static class NativeAuthority
{
    public static bool ReportsNetworkFailureCode(string message) =>
        message.StartsWith(NetworkDiagnostic.DownCode, StringComparison.Ordinal) ||
        SetupFailurePresentation.Key(message) is SetupFailurePresentation.NetworkKey
            or SetupFailurePresentation.ProxyAuthKey or SetupFailurePresentation.ProxyUnreachableKey;
}
