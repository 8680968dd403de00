/*
 * Carries whether a native service start was accepted, plus an optional code.
 */
namespace DallaRen.Installer;

public sealed record NativeServiceStartResult(bool Accepted, string Code = "");
