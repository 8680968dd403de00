using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace DallaRen.Installer
{
/// <summary>Positive update facts per environment and host profile.</summary>
public sealed record UpdateFacts(
	DateTimeOffset CheckedAt,
	string Channel,
	string Outcome,
	string Installer,
	IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Modules,
	DateTimeOffset? AttemptedAt = null,
	IReadOnlyDictionary<string, string> Products = null)
{
	public const string Read = "read";
	public const string Failed = "failed";
	/// <summary>No answer read yet. It is no facts at all, so home offers nothing until a read succeeds.</summary>
	public static readonly UpdateFacts Unknown = null;
	/// <summary>
	/// The later of CheckedAt and AttemptedAt. A failed retry after a good read moves the next
	/// check a day out but keeps the read data. For example, read at 08:00 and failed at 20:00
	/// gives 20:00.
	/// </summary>
	public DateTimeOffset LastAsked { get { return AttemptedAt == null || AttemptedAt.Value <= CheckedAt ? CheckedAt : AttemptedAt.Value; } }
}

/// <summary>Pure update-facts interpretation and the 24-hour cache policy.</summary>
public static class UpdateHintPolicy
{
	public static readonly TimeSpan Interval = TimeSpan.FromHours(24);
	public const string Target = "linux/amd64";
	public static string HostProfile(bool local) { return local ? "windows-wsl2" : "linux"; }
	public static bool Due(UpdateFacts cached, string channel, DateTimeOffset now)
	{
		// A changed channel, or a LastAsked in the future after the clock moved back, forces a new
		// check. Otherwise the check waits the full 24 hours from LastAsked.
		return cached == null || cached.Channel != channel || cached.LastAsked > now || now - cached.LastAsked >= Interval;
	}
	public static UpdateFacts FromCatalog(JsonElement catalog, string channel, DateTimeOffset now)
	{
		// Installer self-identity is .installer in the catalog and
		// .bootstrap.installer in any summary entry point.
		string Installer = catalog.ValueKind == JsonValueKind.Object && catalog.TryGetProperty("installer", out var rootInstaller)
			? MaintenancePresentation.Text(rootInstaller, "version")
			: (catalog.ValueKind == JsonValueKind.Object && catalog.TryGetProperty("bootstrap", out var bootstrap) && bootstrap.ValueKind == JsonValueKind.Object && bootstrap.TryGetProperty("installer", out var summaryInstaller)
				? MaintenancePresentation.Text(summaryInstaller, "version")
				: "");
		var Modules = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
		var Products = new Dictionary<string, string>(StringComparer.Ordinal);
		// Only a catalog with both stacks and components yields module and product data. Any other
		// shape keeps just the installer version.
		if (catalog.ValueKind == JsonValueKind.Object && catalog.TryGetProperty("stacks", out _) && catalog.TryGetProperty("components", out _))
		{
			// Both host profiles are filled in every time, whichever one the caller uses.
			foreach (var Local in new[] { true, false })
			{
				var Candidates = ReleaseCatalogPresentation.Recommended(catalog, Target, HostProfile(Local));
				// A profile without recommended candidates gets no entry.
				if (Candidates.Length == 0) continue;
				var Profile = new Dictionary<string, string>(StringComparer.Ordinal);
				foreach (var Module in ReleaseCatalogPresentation.RecommendedModules(catalog, Candidates).GetProperty("modules").EnumerateArray())
				{
					Profile[MaintenancePresentation.Text(Module, "id")] = MaintenancePresentation.Text(Module, "version");
				}
				// A profile with candidates but no modules still gets an empty entry, so Upgrade
				// treats it as understood.
				Modules[HostProfile(Local)] = Profile;
				string Version = ReleaseCatalogPresentation.ProductVersion(Candidates);
				// An empty product version gets no entry, and Upgrade then proposes "".
				if (Version != null && Version.Length > 0) Products[HostProfile(Local)] = Version;
			}
		}
		return new UpdateFacts(now, channel, UpdateFacts.Read, Installer, Modules, null, Products);
	}
	public static UpdateFacts AfterFailure(UpdateFacts cached, string channel, DateTimeOffset now)
	{
		// The old read survives only if it is a read, on the same channel, and not dated in the
		// future. Otherwise a fresh failure is stored, which still waits a day before the next
		// check.
		if (cached == null || cached.Outcome != UpdateFacts.Read || cached.Channel != channel || cached.CheckedAt > now) return Failure(channel, now);
		return cached with { AttemptedAt = now };
	}
	/// <summary>
	/// Products stays null here, and Write stores it as an empty object.
	/// </summary>
	public static UpdateFacts Failure(string channel, DateTimeOffset now) { return new UpdateFacts(now, channel, UpdateFacts.Failed, "", new Dictionary<string, IReadOnlyDictionary<string, string>>()); }
	/// <summary>An available-column advisory: a newer installer, or any recommended
	/// module version newer than the host's recorded one.</summary>
	public static bool Available(UpdateFacts facts, EnvironmentEntry entry, string toolVersion)
	{
		if (facts == null || facts.Outcome != UpdateFacts.Read || !entry.Managed) return false;
		return SemanticVersion.IsNewer(facts.Installer, toolVersion) || ModulesNewer(facts, entry);
	}
	public static bool ModulesNewer(UpdateFacts facts, EnvironmentEntry entry)
	{
		if (facts == null || facts.Outcome != UpdateFacts.Read || !entry.Managed) return false;
		// Only the "wsl" transport selects the windows-wsl2 profile. Anything else, including a
		// missing transport, selects linux.
		bool Local = MaintenancePresentation.Text(entry.Target, "transport") == "wsl";
		if (!facts.Modules.TryGetValue(HostProfile(Local), out var Recommended)) return false;
		var Installed = InstalledModules(entry);
		if (Installed == null || Installed.Count == 0) return false;
		// Only modules that are both installed and recommended are compared. A recommended module
		// that is not installed never triggers this.
		return Installed.Any(module => Recommended.TryGetValue(module.Key, out string V)
			&& SemanticVersion.IsNewer(V, module.Value));
	}
	/// <summary>Decides nothing and only proposes. Returns whether the row needs an update
	/// and the version to install. The proposed version is the product's recommended
	/// version on this host, never a per-module bump.
	/// Data the cache does not understand (no answer yet, a failed read, no host profile)
	/// and an empty installed set answer with no proposed version.</summary>
	public static (bool Upgrade, string Version) Upgrade(UpdateFacts facts, EnvironmentEntry entry)
	{
		bool Local = MaintenancePresentation.Text(entry.Target, "transport") == "wsl";
		// Unknown data reports an upgrade with no proposed version.
		if (facts == null || facts.Outcome != UpdateFacts.Read || !facts.Modules.ContainsKey(HostProfile(Local)) || InstalledModules(entry).Count == 0) return (true, "");
		if (!ModulesNewer(facts, entry)) return (false, "");
		return (true, facts.Products != null && facts.Products.TryGetValue(HostProfile(Local), out string Version) ? Version : "");
	}
	public static IReadOnlyDictionary<string, string> InstalledModules(EnvironmentEntry entry)
	{
		var Result = new Dictionary<string, string>(StringComparer.Ordinal);
		if (entry.LastInspection == null) return Result;
		var Doc = entry.LastInspection.Value;
		if (Doc.ValueKind != JsonValueKind.Object || !Doc.TryGetProperty("environment", out var Env)
			|| Env.ValueKind != JsonValueKind.Object || !Env.TryGetProperty("modules", out var Modules)
			|| Modules.ValueKind != JsonValueKind.Object) return Result;
		foreach (var Module in Modules.EnumerateObject())
		{
			if (Module.Value.ValueKind != JsonValueKind.Object) continue;
			string V = MaintenancePresentation.Text(Module.Value, "version");
			// Non-object entries and empty versions are skipped. Modules with no usable version
			// leave the set empty, which Upgrade treats as unknown.
			if (V != null && V.Length > 0) Result[Module.Name] = V;
		}
		return Result;
	}
}
}
