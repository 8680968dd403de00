/*
 * Persists update facts as a schema-1 JSON file and reads them back. Write serializes to a
 * uniquely named temp file beside the target, then moves it over the target, so a reader sees
 * either the whole old file or the whole new one; IO and access errors are swallowed. Read
 * rebuilds the record and returns null for any missing, malformed or other-schema file. Timestamps
 * round-trip as "O" strings, and a null AttemptedAt is stored as an empty string.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
		try
		{
			path = path ?? DefaultPath;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// The Guid suffix keeps two concurrent writers from sharing one temp file.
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
				// The overwriting move replaces the cache in one step.
				File.Move(Temp, path, true);
			}
			finally
			{
				// The temp file is only left here if serialization or the move threw.
				if (File.Exists(Temp)) File.Delete(Temp);
			}
		}
		catch (Exception E) when (E is IOException || E is UnauthorizedAccessException)
		{
		}
	}
	/// <summary>
	/// The answer Write kept, so the launch check can wait out its day. A missing, unreadable or
	/// foreign file reads as no answer, which makes the check due.
	/// </summary>
	public static UpdateFacts Read(string path = null)
	{
		try
		{
			using var Document = JsonDocument.Parse(File.ReadAllBytes(path ?? DefaultPath));
			var Root = Document.RootElement;
			// Any other schema number reads as no answer rather than being misparsed.
			if (Root.GetProperty("schema").GetInt32() != 1) return null;
			// A JSON null here deserializes to null, and ToDictionary then throws
			// ArgumentNullException, which the ArgumentException filter below catches.
			var Modules = Root.GetProperty("modules").Deserialize<Dictionary<string, Dictionary<string, string>>>()
				.ToDictionary(Pair => Pair.Key, Pair => (IReadOnlyDictionary<string, string>)Pair.Value, StringComparer.Ordinal);
			// An empty string stands for a null AttemptedAt, mirroring Write.
			string Attempted = Root.GetProperty("attemptedAt").GetString();
			return new UpdateFacts(
				DateTimeOffset.Parse(Root.GetProperty("checkedAt").GetString(), CultureInfo.InvariantCulture),
				Root.GetProperty("channel").GetString(),
				Root.GetProperty("outcome").GetString(),
				Root.GetProperty("installer").GetString(),
				Modules,
				Attempted.Length == 0 ? null : DateTimeOffset.Parse(Attempted, CultureInfo.InvariantCulture),
				Root.GetProperty("products").Deserialize<Dictionary<string, string>>());
		}
		catch (Exception E) when (E is IOException || E is UnauthorizedAccessException || E is JsonException
			|| E is KeyNotFoundException || E is InvalidOperationException || E is FormatException || E is ArgumentException)
		{
			return null;
		}
	}
}
}
