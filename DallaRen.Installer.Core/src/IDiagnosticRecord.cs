namespace DallaRen.Installer;

/// <summary>Marks the safe records that a diagnostics export may carry as they are.</summary>
public interface IDiagnosticRecord;
