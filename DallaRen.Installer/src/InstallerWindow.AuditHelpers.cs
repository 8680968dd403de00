/*
 * Helpers for the window's layout and UI audit. A table maps each preview scenario to the state
 * pages it drives. Predicates inspect mounted XAML elements for visible text, corner radii,
 * hit-test blockers and positions. Small drivers press buttons through UI Automation and poll
 * until a condition holds. Check counts each assertion and throws on the first failure, while
 * ReportOffToken and RecordProgressFailure pass findings to a reporter callback or to the
 * preview's audit log. RecordingTaskbar captures taskbar progress calls so they can be asserted
 * later.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace DallaRen.Installer;

internal sealed partial class InstallerWindow : Window
{
	// The state pages the layout audit drives for each preview scenario. A preview scenario with
	// no entry here is not audited.
	private static readonly Dictionary<string, string[]> LayoutAuditPages = new(StringComparer.Ordinal)
	{
		["empty"] = ["home", "native", "targets", "resources", "runtime", "progress"],
		["installed"] = ["home", "native"],
		["maintenance-only"] = ["home"],
		["local-remote"] = ["resources", "review", "backups", "diagnostics", "connection", "connection-checked",
			"diagnostics-result", "runtime-create", "runtime-rebuild", "runtime-jobs", "runtime-uninstall"],
		["executing"] = ["tasks"],
		["completed"] = ["tasks"],
		["error"] = ["tasks"],
		["disconnected"] = ["tasks"],
		["cancelling"] = ["tasks"],
		["activation"] = ["tasks"],
		["recovery"] = ["tasks"],
		["runtime-uninstall-pending"] = ["runtime-uninstall"],
		["manual"] = ["claim"],
		["unreachable"] = ["connection"],
		["failed-first-install"] = ["tasks", "claim"],
		["tasks-restart-required"] = ["tasks"],
		["tasks-cancel-dialog"] = ["tasks"],
		["tasks-reconnect-failed"] = ["tasks"],
		["tasks-network-unreachable"] = ["resources"],
		["tasks-completion-checking"] = ["tasks"],
		["tasks-failed-update"] = ["tasks"],
		["tasks-paused-restart"] = ["tasks"],
		["tasks-backup-step"] = ["tasks"],
		["activation-disconnected"] = ["tasks"],
		["development"] = ["home"],
		["paused-first-install"] = ["home"],
		["home-running-task"] = ["home"],
		["home-client-states"] = ["home", "native"],
		["undone"] = ["tasks"],
		["module-stopped"] = ["diagnostics"],
		["device-data-blocked"] = ["native"],
		["app-control-blocked"] = ["native"],
		["resources-plan-discarded"] = ["resources"],
		["resources-applying"] = ["resources"],
		["resources-host-key"] = ["resources"],
		["resources-client-running"] = ["resources"],
		["resources-ai-runs"] = ["resources", "runtime-uninstall", "runtime-create", "runtime-rebuild", "runtime-jobs"],
		["resources-ai-runs-unknown"] = ["resources", "runtime-uninstall", "runtime-create", "runtime-rebuild", "runtime-jobs"],
		["channel-stable-unpublished"] = ["resources"],
		["resources-no-compatible"] = ["resources"],
		["channel-newer-installed"] = ["resources"],
		["repair-requires-update"] = ["resources"],
		["tool-update-offer"] = ["resources"],
		["tool-update-unavailable"] = ["resources"],
		["tool-update-required"] = ["resources"],
		["tool-update-failed"] = ["resources"],
		["tool-update-resume-stopped"] = ["resources"],
		["tool-update-resume-busy"] = ["resources"],
		["preflight-disk"] = ["resources"],
		["preflight-arch"] = ["resources"],
		["preflight-build"] = ["resources"],
		["preflight-media"] = ["resources"],
		["preflight-media-server"] = ["resources"],
		["preflight-virtualization"] = ["resources"],
		["preflight-wsl-update"] = ["resources"],
		["preflight-wsl-policy"] = ["resources"],
		["preflight-powershell"] = ["resources"],
		["preflight-memory"] = ["resources"]
	};
	private static readonly (int Minimum, int Maximum) ModulePageTabStops = (3, 20);

	/// <summary>
	/// Returns null when no button is registered under the id.
	/// </summary>
	private Button? NativeButton(string id) => nativeButtons.GetValueOrDefault(id);

	/// <summary>
	/// Picks the last button in nativeButtons.Values enumeration order that is both enabled and
	/// visible. Returns null if none qualifies.
	/// </summary>
	private Control? LastActiveNativeButton() =>
		nativeButtons.Values.LastOrDefault(button => button.IsEnabled && button.Visibility == Visibility.Visible);

	/// <summary>
	/// Builds the component's localized name, a space, then its display version.
	/// </summary>
	private DialogPart PlanItemParagraph(NativePlanItem item) =>
		InstallerDialog.Paragraph(Text(NativePlanPresentation.ComponentKey(item.Id)) + " " + ReleaseVersion.Display(item.Version));

	// The six font sizes of the type ramp.
	private static readonly double[] TypeRamp = [12, 14, 16, 18, 20, 32];

	/// <summary>
	/// The counter is incremented before the test, so a failing check is counted too. The
	/// description becomes the exception message.
	/// </summary>
	private static void Check(bool passed, string description, ref int checks)
	{
		checks++;
		if (!passed) throw new InvalidOperationException(description);
	}

	/// <summary>
	/// Example: {"a": (true, "Ready"), "b": (false, "Idle")} gives "a=[x] Ready; b=[ ] Idle". An
	/// empty dictionary gives an empty string.
	/// </summary>
	internal static string FormatTiles(IReadOnlyDictionary<string, (bool PrimaryTransition, string State)> tiles) =>
		string.Join("; ", tiles.Select(pair => pair.Key + "=" + (pair.Value.PrimaryTransition ? "[x] " : "[ ] ") +
			pair.Value.State));

	private bool OverviewShows(string text)
	{
		// Empty text returns false at once, because Contains("") would match every block. Blocks
		// with zero laid-out width are ignored, so collapsed or unmeasured text does not count as
		// shown.
		return text.Length > 0 && Mounted<TextBlock>(overview.View).Any(block =>
			block.Text.Contains(text, StringComparison.Ordinal) && block.ActualWidth > 0);
	}

	private async Task SettleLayout()
	{
		// UI-smoke-only relayout: no input event fires for a UI read, and one Measure
		// can precede a deferred Loaded pass whose resize then reaches no reader.
		root.UpdateLayout();
		// The delay yields the UI thread so deferred Loaded handlers and size changes run before
		// the second UpdateLayout applies them.
		await Task.Delay(150);
		root.UpdateLayout();
	}

	/// <summary>
	/// Labels are compared with localized text resolved at each call, so matching follows the
	/// current language.
	/// </summary>
	private bool HasResumeCommand(InstallerParts.ItemCardPart candidate) =>
		candidate.Commands.Any(command => command.Label == Text("installerHomeResume"));

	private bool IsNotCopyCommand(InstallerParts.ItemCommand command) => command.Label != Text("installerEditorCopy");

	private bool HasDeployNewEnvironmentCommand(InstallerParts.ItemCardPart card) =>
		card.Commands.Any(command => command.Label == Text("installerHomeDeployNewEnvironment"));

	internal static Windows.UI.Color SolidColor(Microsoft.UI.Xaml.Media.Brush brush)
	{
		// A brush that is not a SolidColorBrush, including null, yields the default Color.
		return brush is SolidColorBrush solid ? solid.Color : default;
	}

	/// <summary>
	/// Top-left corner of element, expressed in view's coordinates.
	/// </summary>
	private static Point OriginIn(FrameworkElement element, UIElement view) =>
		element.TransformToVisual(view).TransformPoint(new Point(0, 0));

	/// <summary>
	/// Matched by its Delete symbol icon rather than its text, so the match does not depend on the
	/// UI language.
	/// </summary>
	internal static bool IsDeleteItem(MenuFlyoutItemBase candidate) =>
		candidate is MenuFlyoutItem item && item.Icon is SymbolIcon { Symbol: Symbol.Delete };

	/// <summary>
	/// Requires visibility, an exact text match and a nonzero laid-out width.
	/// </summary>
	internal static bool ShowsText(FrameworkElement element, string text) =>
		element.Visibility == Visibility.Visible && element is TextBlock block && block.Text == text &&
		block.ActualWidth > 0;

	private static void ReportOffToken(FrameworkElement element, string kind, string detail, HashSet<string> seen,
		Action<string, string, object> report)
	{
		// The dedupe key joins kind, detail and element type name. The same finding on many
		// elements of one type is reported once, while different types are reported separately.
		if (seen.Add(kind + "|" + detail + "|" + element.GetType().Name))
			report("LAYOUT_OFF_TOKEN", kind + ": " + detail, new { Type = element.GetType().Name, element.Name, element.IsLoaded });
	}

	internal static bool IsTokenCornerRadius(FrameworkElement element, double value)
	{
		// 0, 4 and 8 are token radii. A radius of at least half the shorter side, less 0.5
		// tolerance, counts as fully rounded. Example: for 40×24, the limit is 24/2 − 0.5 = 11.5,
		// so 12 passes and 6 fails.
		return value is 0 or 4 or 8 || value >= Math.Min(element.ActualWidth, element.ActualHeight) / 2 - 0.5;
	}

	private void RecordProgressFailure(string code, string scenario, string detail, List<string> failures)
	{
		// The same code, scenario and detail go both to the caller's list and to the preview audit
		// log, tagged with state ProgressDisplay.
		failures.Add(code + " " + scenario + " " + detail);
		preview.RecordAuditIssue(new { code, state = "ProgressDisplay", scenario, detail });
	}

	internal static string FirstHitTestBlocker(DependencyObject node, bool visual)
	{
		// The walk starts at node itself and climbs through either visual parents or logical
		// Parent. In logical mode it stops at the first node that is not a FrameworkElement.
		// Returns null when no ancestor disables hit testing.
		for (; node is not null; node = visual ? VisualTreeHelper.GetParent(node) : (node as FrameworkElement)?.Parent)
			if (node is UIElement host && !host.IsHitTestVisible) return host.GetType().Name;
		return null;
	}

	private static double OffsetX(FrameworkElement part, UIElement display) =>
		part.TransformToVisual(display).TransformPoint(new Point(0, 0)).X;

	internal static void InvokeButton(Button button)
	{
		// Uses the automation Invoke pattern to raise the button's action without pointer input.
		// Does nothing if the peer returns no invoke provider.
		if (Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer
			.CreatePeerForElement(button).GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke) is
			Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider provider)
			provider.Invoke();
	}

	internal static async Task<ContentDialog> InvokeForDialog(Button button)
	{
		// RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
		// Presenting event handler.
		var opened = new TaskCompletionSource<ContentDialog>(TaskCreationOptions.RunContinuationsAsynchronously);
		void Watch(ContentDialog dialog) => opened.TrySetResult(dialog);
		// The handler is subscribed before invoking so that a dialog presented during the click
		// itself is still caught. TrySetResult keeps only the first dialog.
		DialogGate.Presenting += Watch;
		try
		{
			InvokeButton(button);
			// WaitAsync throws TimeoutException if no dialog is presented within 30 seconds.
			return await opened.Task.WaitAsync(TimeSpan.FromSeconds(30));
		}
		finally
		{
			// Unsubscribing in finally also runs on timeout or failure, so later dialogs don't
			// reach a finished wait.
			DialogGate.Presenting -= Watch;
		}
	}

	internal static async Task WaitUntil(Func<bool> done, string what)
	{
		// Polls up to 500 times at 10 ms intervals, roughly five seconds. The check after the loop
		// lets a condition that became true during the last delay still pass.
		for (var wait = 0; wait < 500 && !done(); wait++) await Task.Delay(10);
		if (!done()) throw new InvalidOperationException("Timed out waiting for " + what);
	}

	/// <summary>
	/// Keeps only the most recent progress state and a count of Flash calls.
	/// </summary>
	private sealed class RecordingTaskbar : ITaskbarProgressSink
	{
		public TaskbarProgressState Last { get; private set; }
		public int Flashes { get; private set; }
		public void Set(TaskbarProgressState state) => Last = state;
		public void Flash() => Flashes++;
	}
}
