/*
 * Groups the byte and time caps of a diagnostic export into one immutable record; Default supplies
 * preset values.
 */
using System.IO.Compression;
using System.Text.Json;

namespace DallaRen.Installer;

public sealed record DiagnosticExportLimits(
    long InputBytes,
    long ZipBytes,
    TimeSpan Total,
    TimeSpan Command,
    TimeSpan NativeRead,
    TimeSpan CoordinatorCall,
    TimeSpan Flush,
    long FileReadBytes)
{
    /// <summary>
    /// Default byte caps: 128 MiB input, 50 MiB zip, 16 MiB file read.
    /// </summary>
    public static readonly DiagnosticExportLimits Default = new(
        134_217_728,
        52_428_800,
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(2),
        16_777_216);
}
