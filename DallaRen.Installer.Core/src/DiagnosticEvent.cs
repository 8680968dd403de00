using System.Text.Json.Serialization;

namespace DallaRen.Installer;

/// <summary>Basis aller Diagnoseereignisse: Art und Stufe werden nicht serialisiert.</summary>
public abstract record DiagnosticEvent
{
    /// <summary>
    /// Metadata only; JsonIgnore keeps it out of the serialized payload.
    /// </summary>
    [JsonIgnore]
    public abstract string Kind { get; }

    [JsonIgnore]
    public virtual DiagnosticLevel Level => DiagnosticLevel.Info;
}
