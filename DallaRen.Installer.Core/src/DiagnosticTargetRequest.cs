/*
 * Pairs a JSON target element with optional credentials of any type.
 */
using System.Text.Json;

namespace DallaRen.Installer;

public sealed record DiagnosticTargetRequest(JsonElement Target, object? Credentials);
