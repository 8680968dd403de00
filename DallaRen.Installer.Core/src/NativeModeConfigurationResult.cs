/*
 * Outcome of one mode configuration call: whether it completed, a result code, and optional detail
 * text.
 */
namespace DallaRen.Installer
{
    public sealed record NativeModeConfigurationResult(
        bool Completed,
        string Code,
        string? Detail = null);
}
