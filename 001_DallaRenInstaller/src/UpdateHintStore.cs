using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace DallaRen.Installer
{
/// <summary>Atomic best-effort cache under LocalAppData\DallaRen\Maintenance.</summary>
public static class UpdateHintStore
{
	public static string DefaultPath
	{
		get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaRen", "Maintenance", "update-check.json"); }
	}
	public static void Write(UpdateFacts facts, string path = null)
	{
		// IO and access errors are swallowed, so a failed write leaves the previous file in place.
		// Other exceptions propagate.
		try
		{
			path = path ?? DefaultPath;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// A unique temp name keeps concurrent writers apart. The overwriting move then swaps
			// the whole file in one step.
			string Temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try
			{
				File.WriteAllBytes(Temp, JsonSerializer.SerializeToUtf8Bytes(new
				{
					schema = 1,
					checkedAt = facts.CheckedAt.ToString("O"),
					channel = facts.Channel,
					outcome = facts.Outcome,
					installer = facts.Installer,
					modules = facts.Modules,
					attemptedAt = facts.AttemptedAt == null ? "" : facts.AttemptedAt.Value.ToString("O"),
					products = facts.Products ?? new Dictionary<string, string>()
				}));
				File.Move(Temp, path, true);
			}
			finally
			{
				// After a successful move the temp file is gone. This only removes a partial
				// write.
				if (File.Exists(Temp)) File.Delete(Temp);
			}
		}
		catch (Exception E) when (E is IOException || E is UnauthorizedAccessException)
		{
		}
	}
}
}
