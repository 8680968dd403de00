// Stand-in for the WiX Burn engine API (the host that loads the bootstrapper application), written from
// this project's callers; it installs nothing. Enum members are the ones the callers name plus the few the
// stand-in engine needs for its defaults; numeric values carry no meaning.
namespace WixToolset.BootstrapperApplicationApi;

/// <summary>What the bundle was launched to do (/install, /modify, /repair, /uninstall, /help).</summary>
public enum LaunchAction
{
    Help,
    Install,
    Modify,
    Repair,
    Uninstall,
}

/// <summary>How much UI the launch asked for: /quiet is None, /passive is Passive, otherwise Full.</summary>
public enum Display
{
    None,
    Passive,
    Full,
}

public enum LogLevel
{
    Standard,
    Error,
}

/// <summary>The state a package (or related bundle) is asked to reach by a plan.</summary>
public enum RequestState
{
    None,
    Absent,
    Cache,
    Present,
    Repair,
}

/// <summary>What a plan will execute for a package; derived from the request and the detected state.</summary>
public enum ActionState
{
    None,
    Install,
    Uninstall,
    Repair,
}

public enum PackageState
{
    Absent,
    Present,
}

public enum RelationType
{
    None,
    Upgrade,
}

public enum RelatedBundlePlanType
{
    None,
    Upgrade,
}

public enum BundleScope
{
    PerMachine,
}

/// <summary>Whether the engine asks for a restart once apply completes.</summary>
public enum ApplyRestart
{
    None,
    RestartRequired,
}

public enum Result
{
    None,
    Error,
    Cancel,
}

public enum BOOTSTRAPPER_CACHE_TYPE
{
    Keep,
    Force,
}

public enum BOOTSTRAPPER_MSI_FILE_VERSIONING
{
    Version,
    All,
}

public enum BOOTSTRAPPER_APPLYCOMPLETE_ACTION
{
    None,
    Restart,
}
