namespace DallaRen.Installer;

/// <summary>The workspace root a completed binding creates, and whether it was made elevated.</summary>
public sealed record WorkspacePluginSource(string AgentRoot, bool Elevated);
