/*
 * Maps a resource-package failure code to a title key and whether the raw code is appended for
 * copying. Keys checks output-location codes first, then the shared coordinator presentation for
 * non-verification codes, then verification codes, else a generic failure; only the last two
 * append the code. Message adds the shared help text as a second line when a shared entry applies.
 */
namespace DallaRen.Installer;

public static class ResourcePackageFailure
{
    public static bool IsOutputRequired(string code) =>
        code is "ABSOLUTE_OFFLINE_DIRECTORY_REQUIRED" or "ABSOLUTE_PACKAGE_OUTPUT_REQUIRED";

    /// <summary>
    /// Substring matching lets prefixed codes count, such as PACKAGE_DIGEST_MISMATCH.
    /// </summary>
    public static bool IsVerification(string code) =>
        code.Contains("DIGEST_MISMATCH", StringComparison.Ordinal)
        || code.Contains("SIZE_MISMATCH", StringComparison.Ordinal)
        || code.Contains("SIGNATURE", StringComparison.Ordinal)
        || code.Contains("SIGNER", StringComparison.Ordinal)
        || code.StartsWith("INVALID_SIGNED", StringComparison.Ordinal)
        || code is "UNTRUSTED_SIGNER" or "VERIFICATION_FAILED" or "METADATA_ROLLBACK_DETECTED";

    public static (string Key, bool Copy) Keys(string code)
    {
        if (IsOutputRequired(code)) return ("installerResourceOutputRequired", false);
        if (!IsVerification(code) && CoordinatorFailurePresentation.Keys(code) is { } shared)
            return (shared.Title, false);
        if (IsVerification(code)) return ("installerReleaseUnavailable", true);
        return ("installerResourceActionFailed", true);
    }

    public static string Message(string code, Func<string, string> text)
    {
        var (key, copy) = Keys(code);
        var shared = !IsVerification(code) && !IsOutputRequired(code)
            ? CoordinatorFailurePresentation.Keys(code) : null;
        var nextStep = shared is null ? "" : "\n" + text(shared.Value.Help);
        return text(key) + nextStep + (copy ? "\n" + code : "");
    }
}
