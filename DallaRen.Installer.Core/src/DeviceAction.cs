namespace DallaRen.Installer;

/// <summary>A device service action requested from home.</summary>
public enum DeviceAction
{
    Start,
}
