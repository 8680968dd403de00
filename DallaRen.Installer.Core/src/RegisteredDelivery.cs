/*
 * Registered delivery record: bundle code, revision string and cache path.
 */
namespace DallaRen.Installer;

public sealed record RegisteredDelivery(
    string BundleCode,
    string Revision,
    string CachePath);
