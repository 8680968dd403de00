using System.Text.RegularExpressions;

namespace DallaRen.Installer;

// Trust-on-first-use is answered. Lab-serve refuses a host whose key the
// dispatch list does not already carry, naming the key it saw
// (crates/lab-serve/SPEC.md §3.7). Adding a synchronous target is the same
// first connection the daemon's asynchronous path reports as a durable event,
// so this answer is the missing actor that event names, rendered from the
// command result instead of pulled from history. The answer is the closing
// request of the add that asked, naming the exact fingerprint the refusal
// handed over (installer.SPEC.md §4.1): the one extra line is the whole
// difference from a failure, and the second call can still fail on its own.
public static partial class HostKeyConfirmation
{
    /// <summary>
    /// Compared with ordinal equality, so the code must match exactly, case included.
    /// </summary>
    public const string RequiredCode = "HOST_KEY_CONFIRMATION_REQUIRED";

    /// <summary>
    /// Matches "SHA256:" followed by base64 characters only. In "saw SHA256:ab+/= on host", the
    /// match stops before the space.
    /// </summary>
    [GeneratedRegex(@"SHA256:[A-Za-z0-9+/=]+", RegexOptions.CultureInvariant)]
    private static partial Regex FingerprintPattern();

    public static string? Fingerprint(string? message)
    {
        if (message is null) return null;
        // Only the first fingerprint in the message is used. Null or no match gives null, and Asks
        // treats that as nothing to answer.
        var match = FingerprintPattern().Match(message);
        return match.Success ? match.Value : null;
    }

    // The once guard: an add the operator has just confirmed must not be
    // answered for again, or a host the runtime still will not accept would
    // loop the page through its own confirmation forever. A message that
    // names no fingerprint answers nothing either — the add failed as any
    // other failure, because there is no host key to be confident about.
    public static bool Asks(string? code, string? message, bool afterTrust) =>
        code == RequiredCode && !afterTrust && Fingerprint(message) is not null;
}
