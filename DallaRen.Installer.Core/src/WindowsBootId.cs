using Microsoft.Win32;

namespace DallaRen.Installer;

/// <summary>
/// Names this boot of this machine: the machine's GUID with its first four bytes replaced by the
/// boot counter Windows keeps, so a record from another boot never matches.
/// </summary>
public static class WindowsBootId
{
    public static Guid? Read()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var prefetch = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
            using var cryptography = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (prefetch?.GetValue("BootId") is not int boot ||
                !Guid.TryParse(cryptography?.GetValue("MachineGuid") as string, out var machine)) return null;
            var bytes = machine.ToByteArray();
            BitConverter.GetBytes(boot).CopyTo(bytes, 0);
            return new Guid(bytes);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }
}
