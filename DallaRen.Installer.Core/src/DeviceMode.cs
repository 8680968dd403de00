namespace DallaRen.Installer;

/// <summary>How a home edit treats the installed device runtime mode.</summary>
public enum DeviceMode
{
    /// <summary>Keep the mode the device service already runs in.</summary>
    Reuse,
}
