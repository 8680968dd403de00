using Microsoft.Win32;

namespace DallaRen.Installer;

/// <summary>Brings setup back once after the restart a plan asked for, so it can finish the session.</summary>
public static class SetupRestartScheduler
{
    public const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    public const string ValueName = "DallaRenSetup";

    public static void Schedule(Go.Plan plan)
    {
        if (!OperatingSystem.IsWindows() || !plan.Execution.ResumeAfterRestart || Environment.ProcessPath is not { } setup) return;
        using var runOnce = Registry.CurrentUser.CreateSubKey(RunOnceKey);
        runOnce.SetValue(ValueName, "\"" + setup + "\"");
    }
}
