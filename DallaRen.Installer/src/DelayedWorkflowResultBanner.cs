using System.Text.Json;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace
{
    /// <summary>
    /// Shows a task mutation's outcome on the status banner once the page has rendered the reply,
    /// and only if the attempt is still the accepted one by then.
    /// </summary>
    private static class DelayedWorkflowResultBanner
    {
        /// <summary>An accepted reply retires a failure the banner still shows.</summary>
        internal static void BindAccepted(InfoBar banner, JsonElement reply, OperationMutationOrigin origin,
            Func<bool> accepted) => banner.DispatcherQueue.TryEnqueue(() =>
            {
                if (accepted() && banner.Severity == InfoBarSeverity.Error) banner.IsOpen = false;
            });

        internal static void BindFailed(InfoBar banner, string code, OperationMutationOrigin origin,
            Func<bool> accepted) => banner.DispatcherQueue.TryEnqueue(() =>
            {
                if (!accepted()) return;
                banner.Severity = InfoBarSeverity.Error;
                banner.Message = code;
                banner.IsOpen = true;
            });
    }
}
