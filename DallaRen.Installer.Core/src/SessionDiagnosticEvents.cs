using System.Collections.Generic;

namespace DallaRen.Installer;

/// <summary>Sitzungsstart: Prozessart, eigene Installer-Version, Wartungs- und Bundle-Revision,
/// Auslieferungsart, Tier, Kanal, UI-Sprache, OS-Build, Erhöhung und Aufrufargumente.</summary>
public sealed record SessionStartEvent(
    DiagnosticWord Process,
    DiagnosticVersion InstallerVersion,
    DiagnosticVersion MaintenanceRevision,
    DiagnosticVersion BundleRevision,
    DiagnosticWord DeliveryType,
    DiagnosticWord Tier,
    DiagnosticWord Channel,
    DiagnosticWord UiLanguage,
    DiagnosticVersion OsBuild,
    bool Elevated,
    IReadOnlyList<DiagnosticArgument> Arguments
) : DiagnosticEvent
{
    /// <summary>
    /// Kind names the event type but is not serialized. Only the positional properties reach the
    /// JSON.
    /// </summary>
    public override string Kind => "session.start";
}

/// <summary>Sitzungsende — mit dem Nachweis <c>dropped</c>: Telemetrieausfall ist nie wortlos.
/// <c>ExitCode</c> darf fehlen.</summary>
public sealed record SessionEndEvent(
    int? ExitCode,
    long UptimeMs,
    long Dropped
) : DiagnosticEvent {
    /// <summary>
    /// UptimeMs and Dropped are non-nullable, so every end event carries them, even when zero.
    /// </summary>
    public override string Kind => "session.end";
}

/// <summary>UI-Navigation von einer Ansicht zur nächsten.</summary>
public sealed record UiNavigateEvent(DiagnosticWord From, DiagnosticWord To) : DiagnosticEvent
{
    /// <summary>
    /// Level stays at the base default, Info.
    /// </summary>
    public override string Kind => "ui.navigate";
}
