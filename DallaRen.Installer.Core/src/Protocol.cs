namespace DallaRen.Installer.Protocol;

/// <summary>
/// A coordinator request; one that carries the revision it replaces is a preparation, which
/// CoordinatorClient fails closed when its answer is lost.
/// </summary>
public sealed record Request(string? PreviousRevision = null);

/// <summary>The maintenance-update form of <see cref="Request"/>.</summary>
public sealed record UpdateRequest(string? PreviousRevision = null);
