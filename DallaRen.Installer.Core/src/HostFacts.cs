/*
 * Immutable records that carry facts about the host: operating system, pending reboot flags,
 * processor, memory, disks and proxy settings, each compared by value.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace DallaRen.Installer;

/// <summary>
/// Ubr is nullable, so a missing value stays distinct from zero.
/// </summary>
public sealed record OsFacts(
    string ProductName,
    string DisplayVersion,
    string CurrentBuild,
    int? Ubr,
    string EditionId,
    string Architecture,
    string UiLanguage,
    double UptimeHours);

public sealed record PendingRebootFacts(bool Cbs, bool WindowsUpdate, bool FileRenames);

/// <summary>
/// Cores may be null while Logical is always set.
/// </summary>
public sealed record CpuFacts(string Name, int? Cores, int Logical);

public sealed record MemoryFacts(double TotalGiB, double AvailableGiB);

/// <summary>
/// One logical disk. <see cref="Roles"/> says which paths live on it.
/// </summary>
public sealed record DiskFacts(
    string Root,
    string FileSystem,
    double? TotalGiB,
    double? FreeGiB,
    IReadOnlyList<string> Roles);

public sealed record ProxyFacts(
    string WinHttp,
    string User,
    string AutoConfig,
    bool AutoDetect,
    IReadOnlyList<string> EnvironmentVariables);
