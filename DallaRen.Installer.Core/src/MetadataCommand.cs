using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>One request to the release helper: the command, its configuration, the boot it runs in and the chosen channel.</summary>
public sealed record MetadataCommand(string Command, JsonElement Config, string? BootId = null, string? ChannelChoice = null);
