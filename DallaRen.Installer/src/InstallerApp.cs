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
        // The controller the window shows: a setup-page preview brings its own.
        var shown = controller is not IPreparationController { IsPreparation: true }
            && preview is not null && PreviewContext.IsSetupPage(preview.Page)
                ? new PreviewPreparationController(preview) : controller;
        window = shown is IPreparationController { IsPreparation: true } preparation
            ? new PreparationWindow(preparation, preview)
            : new InstallerWindow(shown, preview);
        // A background preview is shown without taking the foreground.
        if (preview?.Background == true) window.AppWindow.Show(false);
        else window.Activate();
        // Detection starts once the window is there, as BurnController.Run does for a silent run.
        shown.AttachWindow(WinRT.Interop.WindowNative.GetWindowHandle(window));
        shown.Detect();
        // The setup that opened this maintenance window waits for it to be shown.
        MaintenanceHandoff.Signal(Program.MaintenanceReadyToken);
    }
}
