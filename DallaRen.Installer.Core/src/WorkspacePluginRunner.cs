namespace DallaRen.Installer;

/// <summary>Runs the workspace's plugins from one source, keeping their run state in one store.</summary>
public sealed record WorkspacePluginRunner(WorkspacePluginSource Source, string RunStateStore);
