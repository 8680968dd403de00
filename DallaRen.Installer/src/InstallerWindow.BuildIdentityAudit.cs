/*
 * Runs a preview-only audit that cycles the maintenance home page through five build identities
 * set on the preview controller. For each identity it measures the brand band's layout, then opens
 * the About dialog and reads its texts back. A local Check counter throws on the first failed
 * condition, so the outer catch records the failure along with the steps completed so far. Either
 * way a JSON record is written beside the audit path, and a failure is then rethrown to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using Windows.System;

namespace DallaRen.Installer;

internal sealed partial class InstallerWindow : Window
{
    /// <summary>Builds the page against the distinct identities an update cycle can carry: one
    /// version with two channels (beta, stable), the version alone, the channel alone, and the
    /// unknown identity. Each identity is left on the controller; for each, the brand band must hold
    /// only the program name with its title centred on the emblem, and the About dialog must read
    /// the program name, the release version and the identity's facts, and keep its title. Writes
    /// the pass flag, the check count, each identity with its expected facts, and the
    /// controller's counts — or the exception — to the audit path's .flow.json.
    /// </summary>
    private async Task AuditBuildIdentityAsync()
    {
        // The throw sits inside the null-coalescing expression, so a missing preview or audit path
        // fails before the try block and no .flow.json is written for that case.
        string? path = preview?.AuditPath
            ?? throw new InvalidOperationException("Build identity audit requires an isolated preview");
        int checks = 0;
        var flow = new List<object>();
        // Any language code starting with "zh" in any case, such as "zh-Hans", selects the Chinese
        // labels; every other language expects the English ones.
        bool zh = preview!.Language.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        var releaseVersion = ReleaseVersion.Installer;
        string stable = zh ? "正式版" : "Stable";
        string betaChannel = zh ? "测试版" : "Beta";
        string versionFact = zh ? "DallaRen 版本" : "DallaRen version";
        string channelFact = zh ? "更新频道" : "Update channel";
        // Each Text array lists the fact lines the About dialog must show after the name and
        // release version. An empty version or channel drops its label and value, so
        // "channel-only" expects just the channel pair and the unknown identity expects nothing
        // extra.
        var identities = new (string Label, BuildIdentity Identity, string[] Text)[]
        {
            ("beta", new BuildIdentity("0.1.348", "beta"), [versionFact, "0.1.348", channelFact, betaChannel]),
            ("stable", new BuildIdentity("0.1.348", "stable"), [versionFact, "0.1.348", channelFact, stable]),
            ("product-only", new BuildIdentity("0.1.348", ""), [versionFact, "0.1.348"]),
            ("channel-only", new BuildIdentity("", "beta"), [channelFact, betaChannel]),
            ("unknown", BuildIdentity.Unknown, []),
        };
        try
        {
            // The home page is shown once, before the loop, so each identity change is read from
            // the same mounted maintenance frame.
            ShowHome();
            foreach (var (label, identity, expected) in identities)
            {
                preview!.Controller.BuildIdentity = identity;
                root.UpdateLayout();
                await Task.Delay(150);   // the laid build line settles before the live screens are read
                root.UpdateLayout();
                var home = MountedFrame();
                Check(home != null,
                    "the home page is built on the maintenance frame");
                // Empty TextBlocks are filtered out, so blank placeholders in the band do not fail
                // the check; the remaining texts must be exactly the program name.
                string[] pageTexts = [.. Mounted<TextBlock>(home!.BrandBand)
                    .Where(t => t.Text.Length > 0).Select(t => t.Text)];
                Check(pageTexts.SequenceEqual(["DallaRen Installer"]),
                    $"{label}: the brand band holds only the program name (it holds [{string.Join(" | ", pageTexts)}])");
                // the wordmark keeps the emblem's centre line, on the page's own visual tree
                var bandBounds = home.BrandBand.TransformToVisual(home.View)
                    .TransformBounds(new Windows.Foundation.Rect(0, 0, home.BrandBand.ActualWidth, home.BrandBand.ActualHeight));
                // The band, icon and title rectangles are all mapped into home.View's coordinates
                // so their positions can be compared in one space.
                var iconBounds = home.BrandIcon.TransformToVisual(home.View)
                    .TransformBounds(new Windows.Foundation.Rect(0, 0, home.BrandIcon.ActualWidth, home.BrandIcon.ActualHeight));
                var titleBounds = home.ProductTitle.TransformToVisual(home.View)
                    .TransformBounds(new Windows.Foundation.Rect(0, 0, home.ProductTitle.ActualWidth, home.ProductTitle.ActualHeight));
                // The half-pixel tolerance absorbs layout rounding, and IsTextTrimmed separately
                // catches a title that fits vertically but is truncated.
                Check(titleBounds.Y >= bandBounds.Y - 0.5
                    && titleBounds.Bottom <= bandBounds.Bottom + 0.5
                    && !home.ProductTitle.IsTextTrimmed,
                    $"{label}: the title stays inside the brand band, uncut");
                // Vertical centres are compared. For example, a title at Y 10 with height 20 has
                // centre 20, and an icon at Y 8 with height 24 also has centre 20, so the
                // difference is 0 and passes; any gap above 1.5 fails.
                Check(Math.Abs((titleBounds.Y + titleBounds.Height / 2) - (iconBounds.Y + iconBounds.Height / 2)) <= 1.5,
                    $"{label}: the title is centred on the icon (title centre {titleBounds.Y + titleBounds.Height / 2:F1}, icon centre {iconBounds.Y + iconBounds.Height / 2:F1})");
                // The returned task is kept rather than awaited, because the dialog stays open
                // until it is hidden below; it is awaited only after Hide.
                var dialogOpen = OpenNativeReview("about-maintenance");
                ContentDialog? dialog = null;
                // Polls the open popups up to 100 times at 50 ms intervals, roughly five seconds,
                // taking the first ContentDialog found.
                for (int waited = 0; waited < 100 && dialog == null; waited++)
                {
                    var popups = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot);
                    dialog = popups.Select(popup => popup.Child).OfType<ContentDialog>().FirstOrDefault();
                    if (dialog != null) break;
                    await Task.Delay(50);
                }
                Check(dialog != null, $"{label}: the About dialog opens from the menu's action");
                // Read failures are held back so the dialog is still hidden and its open task
                // awaited before the error surfaces, which keeps an open dialog from lingering
                // into the next step.
                Exception? readError = null;
                try
                {
                    dialog!.UpdateLayout();
                    var details = InstallerDialog.Texts(dialog!);
                    string[] expectedDetails =
                    [
                        "DallaRen Installer",
                        ReleaseVersion.Display(releaseVersion),
                        .. expected
                    ];
                    Check(details.SequenceEqual(expectedDetails),
                        $"{label}: the About dialog reads [{string.Join(" | ", details)}], expected [{string.Join(" | ", expectedDetails)}]");
                    Check(dialog!.Title as string == Text("installerNativeToolAbout"),
                        $"{label}: the About dialog keeps its title");
                }
                catch (Exception error) { readError = error; }
                dialog?.Hide();
                await dialogOpen;
                // ExceptionDispatchInfo rethrows with the original stack trace, which sends the
                // failure to the outer catch.
                if (readError != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(readError).Throw();
                // A step is recorded only after every check for that identity has passed.
                flow.Add(new { identity = label, expected });
            }
            // A success record also carries the controller's start count and the coordinator's
            // apply count from the preview.
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new
            {
                pass = true, checks, steps = flow,
                starts = preview!.Controller.StartCount,
                applies = preview.Coordinator.ApplyCount,
            }));
        }
        catch (Exception error)
        {
            // A failure record keeps the steps that passed and the exception text, then the
            // rethrow below passes the error on.
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new
            {
                pass = false, checks, steps = flow, error = error.ToString(),
                starts = preview!.Controller.StartCount,
                applies = preview.Coordinator.ApplyCount,
            }));
            throw;
        }

        // checks is incremented before the condition is tested, so a failing check is included in
        // the written count.
        void Check(bool condition, string message)
        {
            checks++;
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
