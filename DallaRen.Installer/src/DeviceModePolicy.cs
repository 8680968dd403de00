/*
 * Defines two immutable records: the inputs to a device-mode run and the result it reports.
 */
#pragma warning disable IDE0011
#nullable enable

namespace DallaRen.Installer;

/// Non-visual device-mode invocation contracts.
internal sealed record DeviceModeRequest(
    string Mode,
    string ConfigPath,
    string StateDirectory,
    string OwnerSid);

/// <summary>
/// Only State and Code are required; Cause, RecoveryCause and Stage default to null when omitted.
/// </summary>
internal sealed record DeviceModeResult(
    string State,
    string Code,
    string? Cause = null,
    string? RecoveryCause = null,
    string? Stage = null);
