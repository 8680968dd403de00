/*
 * Records describing a registered environment: its target as raw JSON, connection URL, connection
 * state, last error code and inspection result, plus optional evidence tying a runtime target to
 * an environment, and an exception that carries a code when that evidence cannot be obtained.
 */
using System.Runtime.Versioning;
using System.Text.Json;

namespace DallaRen.Installer;

public sealed record RuntimeOwnershipEvidence(
    string TargetId,
    string EnvironmentId
);

public sealed class OwnershipEvidenceUnavailableException : Exception
{
    /// <summary>
    /// The code serves as both the exception message and the Code property.
    /// </summary>
    public OwnershipEvidenceUnavailableException(string code, Exception inner) : base(code, inner) => Code = code;
    public string Code { get; }
}

/// <summary>
/// The last four parameters default to null, so callers may omit them.
/// </summary>
public sealed record EnvironmentEntry(
    string Key,
    string Name,
    JsonElement Target,
    string EnvironmentId,
    string ConnectionUrl,
    bool Managed,
    DateTimeOffset? LastConfirmedAt,
    DateTimeOffset? LastAttemptAt,
    string ConnectionState,
    string LastErrorCode,
    JsonElement? LastInspection,
    RuntimeOwnershipEvidence? RuntimeOwnership = null,
    DateTimeOffset? OwnershipCheckedAt = null,
    DateTimeOffset? DeploymentCheckedAt = null,
    DateTimeOffset? ConnectionCheckedAt = null
);
