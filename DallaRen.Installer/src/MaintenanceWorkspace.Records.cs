/*
 * Holds small helpers for the maintenance workspace: wrappers that start a catalog reload or a
 * plan run, checks that test whether visual-tree nodes and footer buttons are shown, record types
 * for header parts, native stage rows and running-client refusals, and an exception carrying a
 * refusal code.
 */
#pragma warning disable IDE0007, IDE0008

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    private Task ReloadReleaseCatalog()
    {
        return this.LoadReleaseCatalog(false);
    }

    private Task RunPlan()
    {
        return this.Plan();
    }

    /// <summary>
    /// Climbs the VisualTreeHelper parents; any collapsed UIElement on the way gives false, and
    /// reaching a null parent gives true.
    /// </summary>
    internal static bool IsEffectivelyVisible(DependencyObject node)
    {
        while (node is not null)
        {
            if (node is UIElement control && control.Visibility == Visibility.Collapsed) {
                return false;
            }

            node = VisualTreeHelper.GetParent(node);
        }

        return true;
    }

    /// <summary>
    /// Throws on failure, so checks only collects messages of passed checks, in order.
    /// </summary>
    private static void Check(bool ok, string message, List<string> checks)
    {
        if (!ok) {
            throw new InvalidOperationException(message);
        }

        checks.Add(message);
    }

    /// <summary>
    /// Counts entries whose Item3 flag is true and whose Item2 role is Primary.
    /// </summary>
    internal static int CountVisiblePrimaryButtons(InstallerLayout layout) => layout.FooterButtons.Count(button => button.Item3 && button.Item2 == FooterRole.Primary);

    internal static int CountVisibleDangerButtons(InstallerLayout layout) => layout.FooterButtons.Count(button => button.Item3 && button.Item2 == FooterRole.Danger);

    private sealed record DeploymentHeader(Button Back, TextBlock Operation, TextBlock Target, InstallerParts.StepperPart Steps);

    private sealed record NativeStageRow(string ComponentId, string Version, bool Installed, string CurrentVersion, bool Retained);

    private sealed record ClientRunningRefusal(ProcessBlocker Blocker, string Folder);

    private void HandOff()
    {
        this.CloseForHandoff?.Invoke();
    }

    /// <summary>
    /// A null review always fails; the rest needs the ownership token current, the workspace open
    /// and revision equal to targetRevision.
    /// </summary>
    private bool IsCurrentTarget(int? review, int revision)
    {
        return review is int current && this.ownership.IsCurrent(current) && !this.closed && revision == this.targetRevision;
    }

    private sealed class ShownRefusal : Exception
    {
        /// <summary>
        /// Code and the exception message hold the same string.
        /// </summary>
        public ShownRefusal(string code) : base(code) => this.Code = code;

        public string Code { get; }
    }
}
