namespace DallaRen.Installer;

/// <summary>
/// Default members let a controller without preparation support implement this unchanged. Retry
/// stays offered by default.
/// </summary>
public interface IPreparationController : IInstallerController
{
    bool IsPreparation { get; }
    PreparationIntent PreparationIntent { get; }
    Task OpenMaintenance();

    /// <summary>Disables a normal retry while an open of the maintenance tool is still in progress.</summary>
    bool IsOpeningMaintenance => false;

    /// <summary>Preparation-only release choice.</summary>
    SetupChannelChoice? ChannelChoice => null;

    /// <summary>Selects a preparation release channel.</summary>
    void ChooseChannel(string channel) { }

    /// <summary>After failure only: whether a retry is worth offering.</summary>
    bool CanRetry => true;

    /// <summary>Installed maintenance version shown by setup.</summary>
    string? InstalledVersion => null;

    /// <summary>A duplicate maintenance launch asked the live window to take foreground.</summary>
    event Action? ActivationRequested
    {
        // Empty accessors make subscribing a no-op, so the default event never fires.
        add { }
        remove { }
    }
}
