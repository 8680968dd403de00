using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

/// <summary>
/// The WinUI application: it opens the one window the controller calls for. A preparation, or a
/// preview of a setup page, gets the setup window; every other flow the installer window. Quiet
/// runs never come here: BurnController pumps them through SilentWindow.
/// </summary>
internal sealed class InstallerApp : Application
{
    private readonly IInstallerController controller;
    private readonly PreviewContext? preview;
    private Window? window;

    public InstallerApp(IInstallerController controller, PreviewContext? preview)
    {
        this.controller = controller;
        this.preview = preview;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Without App.xaml the controls' templates come from here.
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        InstallerResources.Load(Resources);
        window = controller is IPreparationController { IsPreparation: true } preparation
            ? new PreparationWindow(preparation, preview)
            : preview is not null && PreviewContext.IsSetupPage(preview.Page)
                ? new PreparationWindow(new PreviewPreparationController(preview), preview)
                : new InstallerWindow(controller, preview);
        // A background preview is shown without taking the foreground.
        if (preview?.Background == true) window.AppWindow.Show(false);
        else window.Activate();
        // The setup that opened this maintenance window waits for it to be shown.
        MaintenanceHandoff.Signal(Program.MaintenanceReadyToken);
    }
}
