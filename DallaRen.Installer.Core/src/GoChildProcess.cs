/*
 * Builds start settings that launch an executable directly and without a window, with stdin,
 * stdout and stderr redirected as UTF-8.
 */
using System.Diagnostics;
using System.Text;

namespace DallaRen.Installer;

public static class GoChildProcess
{
    /// <summary>
    /// Writes no byte order mark and replaces invalid bytes instead of throwing.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, false);

    public static ProcessStartInfo StartInfo(string executable) => new(executable)
    {
        UseShellExecute = false, CreateNoWindow = true,
        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        StandardInputEncoding = Utf8, StandardOutputEncoding = Utf8, StandardErrorEncoding = Utf8
    };
}
