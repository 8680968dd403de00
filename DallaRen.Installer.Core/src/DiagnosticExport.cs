/*
 * Defines a diagnostic export's request, its result with outcome, size, skipped items and
 * redaction counts, and an exception that carries a code.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace DallaRen.Installer;

/// <summary>
/// Preview defaults to false when the caller omits it.
/// </summary>
public sealed record DiagnosticExportResult(bool Succeeded, string Code, string? Path, long Bytes, int Files, bool Partial,
    IReadOnlyList<DiagnosticSkip> Skipped, IReadOnlyDictionary<string, long> Redactions, long ElapsedMs, bool Preview = false);

/// <summary>
/// Only the first four members are required; every other member defaults to null.
/// </summary>
public sealed record DiagnosticExportRequest(string Directory, DiagnosticUiContext Context, IReadOnlyList<string> SessionSecrets,
    DiagnosticRoots Roots, IDiagnosticSystemProbe? Probe = null, Func<NativeInstallationSnapshot>? ReadNative = null,
    DiagnosticCoordinatorRead? Coordinator = null, string? CoordinatorExecutable = null, DiagnosticExportLimits? Limits = null,
    string? FileName = null, DiagnosticEnvironment? Environment = null, IReadOnlyCollection<string>? CurrentJournal = null,
    DiagnosticTargetRequest? SelectedTarget = null);

/// <summary>
/// The code doubles as the exception message.
/// </summary>
public sealed class DiagnosticExportException(string code) : Exception(code) { public string Code { get; } = code; }
