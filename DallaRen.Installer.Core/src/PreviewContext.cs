/*
 * Turns `--preview` command-line arguments into a self-contained preview session with canned data.
 * `TryParse` checks every argument, then builds the context through the private constructor. The
 * constructor creates a preview controller and coordinator, builds a native installation snapshot,
 * and seeds the environment catalog according to the scenario. While the preview runs, audit
 * issues, layout findings and theme colours are gathered under locks. After a successful capture,
 * `CaptureSucceeded` quits the controller, but only once.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DallaRen.Installer;

public sealed class PreviewContext
{
	/// <summary>
	/// Set by `CaptureSucceeded` so repeated capture reports call `Quit` only once.
	/// </summary>
	private bool captureClosed;
	/// <summary>
	/// Each list is locked on itself. The public getters return array copies, so a caller can
	/// enumerate while other threads keep recording.
	/// </summary>
	private readonly List<object> auditIssues = [];
	private readonly List<object> layoutFindings = [];

	/// <summary>
	/// Returns the refusal code and a newline-separated detail ("name: value" lines, sometimes
	/// empty) for a preflight-style scenario. Unlisted scenarios give null.
	/// </summary>
	public static (string Code, string Detail)? PreflightRefusal(string scenario) => scenario switch
	{
		"preflight-disk" => ("INSUFFICIENT_DISK_SPACE", "volume: D:\\\nrequired: 73014444032\navailable: 45097156608"),
		"preflight-arch" => ("UNSUPPORTED_HOST_ARCHITECTURE", "architecture: arm64"),
		"preflight-build" => ("WINDOWS_VERSION_UNSUPPORTED", "required: 19045\nactual: 19044"),
		"preflight-media" => ("MEDIA_FOUNDATION_MISSING", "edition: client\nmissing: mf.dll mfplat.dll mfreadwrite.dll"),
		"preflight-media-server" => ("MEDIA_FOUNDATION_MISSING", "edition: server\nmissing: mf.dll mfplat.dll mfreadwrite.dll"),
		"preflight-virtualization" => ("VIRTUALIZATION_DISABLED", ""),
		"preflight-wsl-update" => ("WSL_OS_UPDATE_REQUIRED", ""),
		"preflight-wsl-policy" => ("WSL_DISABLED_BY_POLICY", ""),
		"preflight-powershell" => ("RUNTIME_POWERSHELL_RESTRICTED", "languageMode: ConstrainedLanguage"),
		"tasks-network-unreachable" => ("DISTRIBUTION_UNREACHABLE", ""),
		_ => null,
	};

	/// <summary>
	/// `TryParse` accepts a `--preview` value only if it matches an entry here exactly (ordinal).
	/// </summary>
	public static readonly string[] Scenarios =
	[
		"services-lifecycle",
		"empty", "maintenance-only", "installed", "client-only", "local-remote", "unreachable", "manual", "error",
		"recovery", "undone", "activation", "activation-error", "activation-disconnected", "cancelling", "executing",
		"completed", "disconnected", "tasks-cancel-dialog", "tasks-reconnect-failed", "runtime-uninstall-pending", "development",
		"setup-checking", "setup-preparing", "setup-opening", "setup-installing",
		"uncancellable-busy", "native-tool-removing", "native-tool-removed",
		"channel-stable", "channel-stable-unpublished", "channel-newer-installed",
		"failed-first-install", "paused-first-install", "setup-source-error",
		"app-control-blocked", "tool-update-offer", "tool-update-unavailable",
		"tool-update-required", "tool-update-failed", "tool-update-resume-stopped",
		"tool-update-resume-busy", "repair-requires-update", "setup-tool-running",
		"setup-cache-busy", "device-data-blocked", "preflight-disk", "preflight-arch", "preflight-build",
		"preflight-media", "preflight-media-server", "preflight-virtualization", "preflight-wsl-update",
		"preflight-wsl-policy", "preflight-powershell", "preflight-memory", "setup-launch-blocked",
		"setup-offline-not-local", "setup-clock-check", "setup-proxy-auth",
		"setup-proxy-unreachable", "module-stopped", "setup-elevating",
		"setup-error-network", "setup-error-elevation-declined", "setup-error-restart", "setup-error-open-unconfirmed",
		"setup-installed-welcome", "setup-cancelled-welcome", "setup-error-details-open", "tasks-network-unreachable",
		"tasks-restart-required", "tasks-completion-checking", "tasks-failed-update",
		"tasks-paused-restart", "tasks-backup-step", "home-running-task", "home-client-states",
		"resources-no-compatible",
		"managed-relaunch", "home-recheck", "home-refresh", "home-client-launch",
		"native-update-client", "native-update-current", "home-needs-activation", "home-update-available", "home-update-failed",
		"home-update-mixed", "check-updates-tool", "check-updates-client", "check-updates-server", "check-updates-current",
		"check-updates-failed", "resources-plan-discarded", "resources-applying", "resources-host-key",
		"resources-client-running", "resources-ai-runs", "resources-ai-runs-unknown", "runtime-job-created",
	];
	/// <summary>
	/// `--preview-page` must match one of these exactly, and defaults to "home".
	/// </summary>
	public static readonly string[] Pages =
	[
		"home", "native", "targets", "remote-targets", "resources", "tasks", "task-nav-test", "backups", "runtime",
		"runtime-uninstall", "claim", "diagnostics", "review", "composite-review",
		"connection", "setup", "backups-loading", "backups-failed", "backups-empty", "backups-ssh-credentials",
		"connection-checked", "diagnostics-idle", "diagnostics-result", "runtime-create", "runtime-rebuild",
		"runtime-jobs", "runtime-uninstall-refused", "runtime-uninstall-running", "utility-test", "progress",
		"progress-test", "flow-test", "product-versions-test", "ai-selection-test", "onboarding-test", "native-review-test", "native-pending-test", "startup-test", "diagnostics-export-test", "setup-diagnostics-test", "setup-lifecycle-test", "recovery-test", "menu-test", "build-identity-test", "managed-pc-test", "layout-consistency-test", "parts", "parts-test", "dialog-test", "setup-dialog-test", "home-test", "native-removal-test", "native-settings", "native-update", "home-actions-test",
	];
	/// <summary>
	/// Lists which pages belong to setup: the setup page itself and its three test pages.
	/// </summary>
	public static bool IsSetupPage(string page) =>
		page is "setup" or "setup-diagnostics-test" or "setup-lifecycle-test" or "setup-dialog-test";
	/// <summary>
	/// Returns a snapshot copy taken under the lock; later recordings do not show up in it.
	/// </summary>
	public IReadOnlyList<object> AuditIssues { get { lock (auditIssues) return auditIssues.ToArray(); } }
	public void RecordAuditIssue(object issue) { lock (auditIssues) auditIssues.Add(issue); }
	/// <summary>A task page finding, in the shape the task page audit writes its issues.</summary>
	public void Fail(string code, string name, string detail) => RecordAuditIssue(new { code, page = "TaskPage", name, detail });
	/// <summary>
	/// Works the same way as `AuditIssues`: a locked copy of the findings so far.
	/// </summary>
	public IReadOnlyList<object> LayoutFindings
	{ get { lock (layoutFindings) return layoutFindings.ToArray(); } }
	public void RecordLayoutFinding(object finding)
	{
		lock (layoutFindings) layoutFindings.Add(finding);
	}
	/// <summary>The last colour each theme probe showed, so a theme step that leaves it unchanged is caught.</summary>
	private readonly Dictionary<string, object> themeColors = [];
	/// <summary>Takes a probe's mounted colour (a WinRT value the core cannot name) and counts it as judged.</summary>
	public int ApplyAuditTheme(string when, string probe, string key, object color)
	{
		// Stores the probe's current colour as the baseline that `RecordAuditTheme` later compares
		// against. It returns 1 as the count of probes judged.
		lock (themeColors) themeColors[probe] = color;
		return 1;
	}
	/// <summary>A probe told of a theme change must show another colour than before it.</summary>
	public void RecordAuditTheme(string when, string probe, string key, object color, int count)
	{
		lock (themeColors)
		{
			// An issue is raised only when a baseline exists and equals the new colour under
			// `object.Equals`. A probe's first report is never an issue. Either way, the new
			// colour becomes the next baseline.
			if (themeColors.TryGetValue(probe, out var before) && Equals(before, color))
				RecordAuditIssue(new { code = "THEME_NOT_FOLLOWED", owner = probe, where = when, detail = $"{key} kept {color} ({count})" });
			themeColors[probe] = color;
		}
	}
	/// <summary>Under GC stress the caption is read several times, so an edge that moves between collections is caught.</summary>
	public int StressSampleCount => GcStress ? 8 : 1;
	public string Scenario { get; }
	public string Language { get; }
	/// <summary>
	/// Changes only through `ToggleTheme` after construction.
	/// </summary>
	public string Theme { get; private set; }
	public int Width { get; }
	public int Height { get; }
	public string? AuditPath { get; }
	public string? CapturePath { get; }
	public string Page { get; }
	public bool CloseAfterCapture { get; }
	public bool Background { get; }
	public bool GcStress { get; }
	/// <summary>
	/// Static and shared by every context. `TryParse` sets it only after a context has been built
	/// successfully, so a failed parse leaves the earlier value.
	/// </summary>
	public static bool OnlyDefaultTextScale { get; private set; }
	public string Entry { get; }
	public SetupLaunchOptions SetupOptions { get; }
	public PreviewInstallerController Controller { get; }
	public PreviewCoordinatorClient Coordinator { get; }
	/// <summary>
	/// Starts as the snapshot built in the constructor and is replaced through
	/// `ShowNativeSnapshot`.
	/// </summary>
	public NativeInstallationSnapshot NativeSnapshot { get; private set; }

	public void ShowNativeSnapshot(NativeInstallationSnapshot snapshot) => NativeSnapshot = snapshot;
	/// <summary>The window draws every theme but dark as light, so a toggle from either goes to dark; a scene
	/// opened from the menu then starts in the theme on screen.</summary>
	public void ToggleTheme() => Theme = Theme == "dark" ? "light" : "dark";
	public EnvironmentCatalog EnvironmentCatalog { get; }
	/// <summary>The name the first-install scenarios give the local row their install left behind.</summary>
	public const string OldInstallName = "test1";
	/// <summary>
	/// Set by the controller's `Launched` handler, and only in the scenario `ObservesClient` names.
	/// </summary>
	public ProcessSighting? ClientSighting { get; set; }
	public bool ObservesClient => Scenario == "home-client-launch";
	public TimeSpan? RowDeadline { get; set; }
	public UpdateFacts UpdateFacts { get; private set; }
	/// <summary>
	/// The Windows session id of this process, used as the session of the synthetic client
	/// sighting.
	/// </summary>
	public static uint CurrentSession => (uint)System.Diagnostics.Process.GetCurrentProcess().SessionId;

	/// <summary>
	/// Reached only through `TryParse`, which has already checked every argument against its
	/// allowed values.
	/// </summary>
	private PreviewContext(
		string scenario, string language, string theme, int width, int height,
		string? auditPath, string? capturePath, string page, bool closeAfterCapture, string entry,
		bool background = false, bool gcStress = false)
	{
		Scenario = scenario;
		Language = language;
		Theme = theme;
		Width = width;
		Height = height;
		AuditPath = auditPath;
		CapturePath = capturePath;
		Page = page;
		CloseAfterCapture = closeAfterCapture;
		Entry = entry;
		Background = background;
		GcStress = gcStress;
		// This temp-folder path is passed as the offline directory argument for the offline and
		// source-only entries.
		var bundle = Path.Combine(Path.GetTempPath(), "DallaRenPreviewOfflineSource");
		// The entry picks synthetic setup launch arguments, which go through the same
		// `SetupLaunchOptions.Parse` as a real launch. Maintenance, repair and uninstall entries
		// parse an empty list.
		var arguments = entry switch
		{
			"online-setup" => new[] { "--setup-session=0123456789abcdef0123456789abcdef", "--setup-channel=beta",
				"--setup-ready=abcdef0123456789abcdef0123456789" },
			"offline-setup" => new[] { "--setup-session=0123456789abcdef0123456789abcdef", "--setup-channel=beta",
				"--setup-offline-directory=" + bundle },
			"source-only" => new[] { "--setup-channel=beta", "--setup-offline-directory=" + bundle },
			_ => Array.Empty<string>(),
		};
		SetupOptions = SetupLaunchOptions.Parse(arguments);
		// Only the repair and uninstall entries give the controller an operation; every other
		// entry passes null.
		Controller = new PreviewInstallerController(scenario, language, entry switch
		{
			"repair" => InstallOperation.Repair,
			"uninstall" => InstallOperation.Uninstall,
			_ => null,
		});
		Coordinator = new PreviewCoordinatorClient(scenario);
		// The client is absent in four scenarios, while maintenance is absent only in "empty" and
		// "native-tool-removed". So "maintenance-only" and "native-tool-removing" show maintenance
		// without the client.
		var componentManaged = scenario is not ("empty" or "maintenance-only" or "native-tool-removing" or "native-tool-removed");
		var maintenanceInstalled = scenario is not ("empty" or "native-tool-removed");
		// Parsing the coordinator's fixed preview time with the invariant culture keeps the
		// snapshot time the same across locales.
		var now = DateTimeOffset.Parse(Coordinator.PreviewTime, System.Globalization.CultureInfo.InvariantCulture);
		var client = new NativeComponent("client", componentManaged,
			componentManaged ? "7.6.0" : "", @"C:\Program Files\DallaRen\dallaren_client.exe", "",
			componentManaged ? "installed" : "not-installed", componentManaged ? "0.1.0" : "", "", "", "", false,
			"", "");
		// The device service is installed in five scenarios. Its mode is "session" for "installed"
		// and the two native-update scenarios, and "service" otherwise. Its state is
		// "session-managed" in those same three, "stopped" for "app-control-blocked", "starting"
		// for "home-client-states", and "not-installed" elsewhere.
		var device = new NativeComponent("device-service",
			scenario is "installed" or "app-control-blocked" or "home-client-states" or "native-update-client" or "native-update-current",
			scenario is "installed" or "app-control-blocked" or "home-client-states" or "native-update-client" or "native-update-current"
				? "0.1.14+362" : "", "",
			scenario is "installed" or "native-update-client" or "native-update-current" ? "session" : "service",
			scenario is "installed" or "native-update-client" or "native-update-current" ? "session-managed"
					: scenario == "app-control-blocked" ? "stopped"
				: scenario == "home-client-states" ? "starting" : "not-installed",
			scenario is "installed" or "app-control-blocked" or "home-client-states" or "native-update-client" or "native-update-current"
				? "0.1.0" : "", "", "", "", false,
			"", "");
		// Maintenance reports the controller's own version and package revision when installed, so
		// both views agree.
		var maintenance = new NativeComponent("maintenance", maintenanceInstalled,
			maintenanceInstalled ? Controller.Version : "", "", "",
			maintenanceInstalled ? "installed" : "not-installed",
			maintenanceInstalled ? Controller.PackageRevision : "", "", "", "", false, "", "");
		NativeSnapshot = new NativeInstallationSnapshot(now, client, device, maintenance, "");
		EnvironmentCatalog = new EnvironmentCatalog(Coordinator);
		// The handler checks `LaunchFailure` each time it runs. A launch reported after a failure
		// therefore leaves `ClientSighting` as it was.
		Controller.Launched += () =>
		{
			// Record the client's arrival only while no launch failure has been
			// declared, so a delayed observer cannot resurrect a stopped client.
			if (ObservesClient && Controller.LaunchFailure == null)
				ClientSighting = new ProcessSighting(1, 4242, CurrentSession);
		};
		// Seeds a cached WSL resource under `OldInstallName` at the localhost URL, with no
		// environment and no tasks, and saves the coordinator's remote target by its address.
		if (scenario == "failed-first-install")
		{
			var cached = JsonSerializer.SerializeToElement(new
			{
				architecture = "", target = "linux/amd64", transport = "wsl",
			});
			EnvironmentCatalog.RememberInspection(JsonSerializer.SerializeToElement(new
			{
				resource = cached, environment = (object?)null, development = false,
				failures = Array.Empty<string>(), ownership = false, tasks = Array.Empty<object>(),
			}), OldInstallName, "http://localhost:8280");
			EnvironmentCatalog.SaveTarget(Coordinator.RemoteTarget, "192.168.10.42", "http://192.168.10.42:8280");
		}
		else if (scenario == "paused-first-install")
			EnvironmentCatalog.RememberInspection(Coordinator.PausedFirstInstall(), OldInstallName, "http://localhost:8280");
		else if (scenario is not ("empty" or "installed" or "client-only" or "maintenance-only" or "app-control-blocked" or "device-data-blocked"))
		{
			// "unreachable" borrows the "local-remote" data so a remote row exists; the final step
			// below then marks that row unreachable.
			var coordinatorScenario = scenario == "unreachable" ? new PreviewCoordinatorClient("local-remote") : Coordinator;
			// Only these scenarios get a local runtime row; the others start with the remote row
			// alone.
			if (scenario is "local-remote" or "home-recheck" or "home-refresh" or "services-lifecycle" or "home-client-launch" or "home-update-failed" or "check-updates-tool" or "runtime-uninstall-pending" or "module-stopped" or "home-running-task" or "home-update-mixed"
				or "managed-relaunch" or "home-needs-activation" or "home-update-available" or "check-updates-current" or "check-updates-client" or "check-updates-server"
				or "check-updates-failed")
				EnvironmentCatalog.RememberInspection(coordinatorScenario.Inspect(coordinatorScenario.LocalTarget),
					"DallaRenRuntime", "http://127.0.0.1:8280");
			// Every scenario that reaches this branch gets the remote row, except
			// "runtime-uninstall-pending".
			if (scenario != "runtime-uninstall-pending")
				EnvironmentCatalog.RememberInspection(coordinatorScenario.Inspect(coordinatorScenario.RemoteTarget),
					"192.168.10.42", "http://192.168.10.42:8280");
			// These two scenarios remember an ownership-confirmed inspection under the same local
			// name after the first local inspection. "home-recheck" also remembers its remote row
			// again, this time as unchecked.
			if (scenario is "managed-relaunch" or "home-recheck")
			{
				EnvironmentCatalog.RememberInspection(coordinatorScenario.OwnershipConfirmed(),
					"DallaRenRuntime", "http://127.0.0.1:8280");
				if (scenario == "home-recheck")
					EnvironmentCatalog.RememberInspection(coordinatorScenario.Unchecked(coordinatorScenario.RemoteTarget),
						"192.168.10.42", "http://192.168.10.42:8280");
			}
			if (scenario == "unreachable")
				EnvironmentCatalog.MarkUnreachable(coordinatorScenario.RemoteTarget, "SSH_CONNECT_FAILED");
		}
	}
	/// <summary>
	/// Renames each catalog entry through the given text lookup: a WSL transport gets the local
	/// name key and any other transport the remote one. The connection URL is kept.
	/// </summary>
	public void ApplyLocalization(Func<string, string> text)
	{
		foreach (var entry in EnvironmentCatalog.Entries)
			EnvironmentCatalog.SaveTarget(entry.Target, text(MaintenancePresentation.Text(entry.Target, "transport") == "wsl"
				? "installerPreviewLocalName" : "installerPreviewRemoteName"), entry.ConnectionUrl);
	}

	/// <summary>
	/// Returns false without throwing when no argument starts with "--preview", which is an
	/// ordinary launch. Once one does, every argument must be a "--preview…=value" pair with a
	/// unique key. For example, `["--preview=empty", "--verbose"]` throws
	/// `PREVIEW_ARGUMENT_INVALID`.
	/// </summary>
	public static bool TryParse(string[] args, out PreviewContext? context)
	{
		context = null;
		if (!args.Any(value => value.StartsWith("--preview", StringComparison.Ordinal)))
			return false;
		var options = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var argument in args)
		{
			// Splits at the first '=', so a value may itself contain '='. A bare flag with no '='
			// is rejected.
			var separator = argument.IndexOf('=');
			if (separator < 0 || !argument.StartsWith("--preview", StringComparison.Ordinal) ||
				!options.TryAdd(argument[..separator], argument[(separator + 1)..]))
				throw new ArgumentException("PREVIEW_ARGUMENT_INVALID");
		}
		string[] allowed =
		[
			"--preview", "--preview-language", "--preview-theme", "--preview-width",
			"--preview-height", "--preview-audit", "--preview-capture", "--preview-page",
			"--preview-close-after-capture", "--preview-entry", "--preview-background", "--preview-gc-stress",
			"--preview-text-scales",
		];
		// A key that passes the prefix check but is not in `allowed`, such as "--previewx", fails
		// here as `PREVIEW_SCENARIO_INVALID`, as does a missing or unknown scenario.
		if (options.Keys.Any(key => !allowed.Contains(key, StringComparer.Ordinal)) ||
			!options.TryGetValue("--preview", out var scenario) ||
			!Scenarios.Contains(scenario, StringComparer.Ordinal))
			throw new ArgumentException("PREVIEW_SCENARIO_INVALID");
		// When omitted, language defaults to "zh-CN" and theme to "system"; both are matched
		// case-sensitively.
		var language = options.GetValueOrDefault("--preview-language", "zh-CN");
		var theme = options.GetValueOrDefault("--preview-theme", "system");
		if (language is not ("zh-CN" or "en-US") || theme is not ("light" or "dark" or "system"))
			throw new ArgumentException("PREVIEW_ARGUMENT_INVALID");
		var audit = options.GetValueOrDefault("--preview-audit");
		// The audit path must be fully qualified and end in ".json" in any letter case; the
		// capture path below follows the same rule with ".png".
		if (audit is not null &&
			(!Path.IsPathFullyQualified(audit) || !audit.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
			throw new ArgumentException("PREVIEW_AUDIT_PATH_INVALID");
		var capture = options.GetValueOrDefault("--preview-capture");
		if (capture is not null &&
			(!Path.IsPathFullyQualified(capture) || !capture.EndsWith(".png", StringComparison.OrdinalIgnoreCase)))
			throw new ArgumentException("PREVIEW_CAPTURE_PATH_INVALID");
		var page = options.GetValueOrDefault("--preview-page", "home");
		if (!Pages.Contains(page, StringComparer.Ordinal))
			throw new ArgumentException("PREVIEW_PAGE_INVALID");
		var close = options.GetValueOrDefault("--preview-close-after-capture", "false");
		// Closing after capture makes sense only when there is a capture to wait for.
		if (close is not ("true" or "false") || (close == "true" && capture is null))
			throw new ArgumentException("PREVIEW_CLOSE_REQUIRES_CAPTURE");
		var background = options.GetValueOrDefault("--preview-background", "false");
		// Background mode needs both a capture path and close-after-capture, so the run ends by
		// itself.
		if (background is not ("true" or "false") || (background == "true" && (capture is null || close != "true")))
			throw new ArgumentException("PREVIEW_BACKGROUND_REQUIRES_CAPTURE_CLOSE");
		var gcStress = options.GetValueOrDefault("--preview-gc-stress", "false");
		if (gcStress is not ("true" or "false"))
			throw new ArgumentException("PREVIEW_ARGUMENT_INVALID");
		// Only "all" or "100" is accepted. "100" later sets `OnlyDefaultTextScale`.
		var textScales = options.GetValueOrDefault("--preview-text-scales", "all");
		if (textScales is not ("all" or "100"))
			throw new ArgumentException("PREVIEW_ARGUMENT_INVALID");
		var entry = options.GetValueOrDefault("--preview-entry", "maintenance");
		if (entry is not ("maintenance" or "online-setup" or "offline-setup" or "source-only" or "repair" or "uninstall"))
			throw new ArgumentException("PREVIEW_ENTRY_INVALID");
		// `NumberStyles.None` accepts digits only, so "+900", " 900" or "1,120" throw. Width is
		// 640–2560 with a default of 1120, and height is 480–1600 with a default of 800.
		int Size(string key, int fallback, int min, int max)
		{
			if (!options.TryGetValue(key, out var value))
				return fallback;
			if (!int.TryParse(value, System.Globalization.NumberStyles.None,
				System.Globalization.CultureInfo.InvariantCulture, out var parsed) ||
				parsed < min || parsed > max)
				throw new ArgumentException("PREVIEW_SIZE_INVALID");
			return parsed;
		}
		context = new PreviewContext(scenario, language, theme,
			Size("--preview-width", 1120, 640, 2560), Size("--preview-height", 800, 480, 1600),
			audit, capture, page, close == "true", entry, background: background == "true",
			gcStress: gcStress == "true");
		OnlyDefaultTextScale = textScales == "100";
		return true;
	}

	public void CaptureSucceeded()
	{
		// Does nothing unless close-after-capture was requested. The flag is set before `Quit`, so
		// a second call returns at once.
		if (CloseAfterCapture && !captureClosed)
		{
			captureClosed = true;
			Controller.Quit();
		}
	}
}
