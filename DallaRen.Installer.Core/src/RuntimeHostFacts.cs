/*
 * Immutable records hold observed facts about a service, a process and WSL, with record equality
 * that compares list members by reference, not by contents.
 */
namespace DallaRen.Installer;

/// <summary>
/// ProcessId and both exit codes are nullable, so a missing value stays distinct from zero.
/// </summary>
public sealed record ServiceFacts(
    string Name,
    bool Registered,
    string State,
    int? ProcessId,
    long? Win32Exit,
    long? ServiceExit,
    string StartType,
    IReadOnlyList<string> FailureActions);

/// <summary>
/// Only StartedAt may be null.
/// </summary>
public sealed record ProcessFacts(
    string Name,
    int ProcessId,
    DateTimeOffset? StartedAt,
    int SessionId);

/// <summary>
/// Distributions holds DiagnosticSources.WslDistribution records, while Running holds plain
/// strings.
/// </summary>
public sealed record WslFacts(
    string Status,
    string Version,
    IReadOnlyList<DiagnosticSources.WslDistribution> Distributions,
    IReadOnlyList<string> Running);
