/*
 * Runs a reviewed native install plan and reports its progress. NativeApply keeps the revisions
 * and plan digest taken at review time and checks before launch that they still match the
 * workspace. It verifies the bundle, runs preflight, launches the bundle, and reads back the
 * installation to sort the outcome into completed, restart, service, device or readback failures.
 * NativeAttempt saves each state reached, and the progress update classes apply updates on the
 * window's dispatcher only while the workspace still owns that request. The small matcher classes
 * each hold one captured value for use in a predicate.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI.Dispatching;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>
    /// The module field must be set before either predicate is used, because both compare against
    /// module.Id.
    /// </summary>
    private sealed class ModuleSelection
	{
		public ProductModule module;

		internal bool IsChangeOfModule(ProductPlanChange c) => c.Id == module.Id;

		internal bool IsScopeOfModule(ModuleDataScope s) => s.ModuleId == module.Id;
	}

    private sealed class ReleaseRowMatch
	{
		public JsonElement row;

		/// <summary>
		/// Compares the productVersion text of the captured row and the given row, both read
		/// through Value.
		/// </summary>
		internal bool HasSameVersion(JsonElement r)
			=> Value(r, "productVersion") == Value(row, "productVersion");
	}

    private sealed class ProductCheck
	{
		public MaintenanceWorkspace workspace;

		public CancellationToken cancellation;

		public int request;

		public int target;

		public string key;

		public string version;

		public string selectedAction;

		public int revision;

		/// <summary>
		/// True only while the workspace is open, the token is not cancelled, and every captured
		/// field still equals the workspace's current value. Any change of request, target, catalog
		/// key, version, action or draft revision makes the check's result no longer current.
		/// </summary>
		internal bool IsCurrent() => !workspace.closed && !cancellation.IsCancellationRequested && request == workspace.productCheckRequest
			&& target == workspace.targetRevision && key == workspace.ReleaseCatalogKey
			&& version == workspace.chosenProductVersion && selectedAction == workspace.Action && revision == workspace.draft.Revision;
	}


    private sealed class ReleaseSelection
	{
		public HashSet<string> allowed;

		public ProductCheck check;

		/// <summary>
		/// A null or empty allowed set places no limit on ids, but the version must still match.
		/// For example, allowed {"a"} with a row of matching version and id "b" gives false.
		/// </summary>
		internal bool IsAllowedRelease(JsonElement s)
			=> Value(s, "productVersion") == check.version
				&& (allowed == null || allowed.Count == 0 || allowed.Contains(Value(s, "id")));
	}

    private sealed class PinnedComponentMatch
	{
		public JsonProperty pin;

		internal bool IsPinnedComponent(ComponentIdentity identity) => identity.CatalogId == pin.Name;
	}

    private sealed class NativeApply
	{
		public MaintenanceWorkspace workspace;

		public int revision;

		public int targetRevisionAtReview;

		public string sessionDigest;

		public string installFolder;

		public string offlineSource;

		public object reviewedTarget;

		public object credentials;

		public JsonElement reviewedReceipt;

		public NativeInstallationSnapshot current;

        public bool nativeDisplay;

		public string progressRequest;

		public JsonElement prepared;

		public PreparedRelease selected;

		public string backendOperationId;

		public string setupSession;

		public CompositeChangeSession change;

		public DispatcherQueueHandler renderHandler;

        /// <summary>
        /// Checks the closed flag, the draft revision, the target revision and the plan digest with
        /// plain reads; StaleChanges checks the same inputs with volatile reads.
        /// </summary>
        internal bool IsCurrent()
				=> !workspace.closed && revision == workspace.draft.Revision && targetRevisionAtReview == workspace.targetRevision
				   && sessionDigest == workspace.distributionPlanDigest;

        /// <summary>
        /// Pairs each staleness condition with the change it reports, so the error raised in
        /// RunNativeAsync can name which inputs moved.
        /// </summary>
        internal StaleInputChange[] StaleChanges() => StaleInput.Of(
				(System.Threading.Volatile.Read(in workspace.closed), StaleInputChange.Closed),
				(!workspace.draft.IsCurrent(revision), StaleInputChange.Draft),
				(targetRevisionAtReview != System.Threading.Volatile.Read(in workspace.targetRevision), StaleInputChange.Target),
				(sessionDigest != System.Threading.Volatile.Read(in workspace.distributionPlanDigest),
					StaleInputChange.Selection));

		internal async Task PreflightAsync(bool burn)
		{
			// The process and device checks run on a thread-pool thread. A running client both
			// records a ClientRunningRefusal on the workspace and throws, so PreflightApply is
			// never called.
			if (burn) await Task.Run(() =>
			{
				var runningClient = workspace.ProcessFind(installFolder);
				if (runningClient != null)
				{
					workspace.clientRunning = new ClientRunningRefusal(runningClient, installFolder);
					throw new CoordinatorException("NATIVE_CLIENT_RUNNING", $"PID {runningClient.Pid}, session {runningClient.Session}");
				}
				var deviceGuard = NativeProcessGuard.DevicePreflight();
				if (deviceGuard != null && deviceGuard.Blocks)
					throw new CoordinatorException(deviceGuard.Code, deviceGuard.Detail);
			});
			// Sends the session digest as the action, together with the reviewed target and
			// credentials as ambient data.
			await workspace.coordinator.CallAsync("PreflightApply", new { action = sessionDigest, offlineSource, ambient = new { reviewedTarget, credentials } });
		}

		internal bool ReceiptMatches() => NativeReceipt.Matches(reviewedReceipt, current, MaintenanceHealthReader.Read().Healthy);


		internal void ReportProgress(string key, int? percent)
		{
			var update = new NativeProgressUpdate { apply = this, key = key, percent = percent };
			// The update is applied on the UI thread; NativeProgressUpdate.Apply drops it once the
			// workspace closes or another request owns the bar.
			workspace.window.DispatcherQueue.TryEnqueue(update.Apply);
		}

		internal async Task RunNativeAsync()
		{
			var attempt = new NativeAttempt { apply = this };
			// Step order: require a receipt, refuse an outdated installer, skip if the
			// installation already matches, verify the bundle, run preflight, recheck staleness,
			// claim the gate, launch, then classify the outcome.
			if (!prepared.TryGetProperty("nativeReceipt", out var receipt))
				throw new CoordinatorException("NATIVE_RECEIPT_REQUIRED", null);
			attempt.receiptDigest = Value(selected.Plan.GetProperty("deliveries").GetProperty("windows").GetProperty("nativeReceipt"), "sha256");
			// The same eight hex characters of a new GUID form the attempt id, e.g.
			// "compose-1a2b3c4d", and the log path suffix.
			var suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
			attempt.attemptId = "compose-" + suffix;
			attempt.logPath = NativeLaunchArguments.CompositeLogPath(sessionDigest, suffix, null);
			// Single throws unless the receipt lists exactly one maintenance package.
			var expected = NativeReceipt.Packages(receipt).Single(p => p.ComponentId == ComponentIdentities.Maintenance.CatalogId);
			if (!current.Maintenance.Installed || NativeServicingPolicy.IsUpgrade(current.Maintenance, expected.PackageRevision))
				throw new CoordinatorException("INSTALLER_UPDATE_REQUIRED", null);
			var healthyBefore = MaintenanceHealthReader.Read().Healthy;
			// If the installation already matches the receipt, the attempt is recorded as
			// completed without launching anything.
			if (NativeReceipt.Matches(receipt, current, healthyBefore))
			{
				attempt.Record("completed", null, null, null);
				return;
			}
			if (NativeCompletionPolicy.UnfinishedModeSwitch(current))
				throw new CoordinatorException("NATIVE_RUNTIME_MODE_HANDOFF_REQUIRED", null);
			var bundle = Value(prepared, "nativeBundle");
			var bundleSha = Value(prepared, "nativeSha256");
			using var bundleStream = new FileStream(bundle, FileMode.Open, FileAccess.Read, FileShare.Read);
			// All three checks must pass: the receipt's bundle hash equals the prepared hash, the
			// file's lowercase hex SHA-256 equals it too, and the signature verifies.
			if (Value(receipt.GetProperty("bundle"), "sha256") != bundleSha
				|| Convert.ToHexString(SHA256.HashData(bundleStream)).ToLowerInvariant() != bundleSha
				|| !NativeSignature.Verify(bundleStream, bundle))
				throw new CoordinatorException("NATIVE_SIGNATURE_INVALID", null);
			await PreflightAsync(true);
			// Preflight awaits, so the inputs may have changed meanwhile; volatile reads see the
			// latest values written by other threads.
			if (System.Threading.Volatile.Read(in workspace.closed) || !workspace.draft.IsCurrent(revision)
				|| targetRevisionAtReview != System.Threading.Volatile.Read(in workspace.targetRevision)
				|| sessionDigest != System.Threading.Volatile.Read(in workspace.distributionPlanDigest))
				throw StaleInput.Changed(StaleInputSite.ApplyNative, StaleChanges(), null, null);
			// The gate is claimed only after every check has passed, and the outer finally
			// releases it on every later exit, including throws.
			workspace.burnGate.ClaimComposite(workspace.NativeWorkflowPending);
			try
			{
				var launch = new NativeLaunch { attempt = attempt };
				// Recorded before the process starts, so an interruption before "executing" leaves
				// the submission outcome marked unknown.
				launch.attempt.Record("submission-unknown", null, null, null);
				// A fresh pipe name is passed to the bundle as an argument, and the listener
				// receives its progress messages on that pipe.
				var pipeName = Guid.NewGuid().ToString("N");
				var arguments = NativeLaunchArguments.Composite(pipeName, launch.attempt.logPath, installFolder);
				var start = new ProcessStartInfo(bundle) { UseShellExecute = true };
				foreach (var argument in arguments)
					start.ArgumentList.Add(argument);
				launch.rolledBack = false;
				launch.progressJournal = new NativeProgressJournal();
				try
				{
					await using var listener = SetupProgressListener.TryCreate(pipeName, launch.OnProgress);
					DiagnosticJournal.Write(new NativeLaunchEvent((DiagnosticId)launch.attempt.attemptId, NativeLaunchKind.CompositeNative, (DiagnosticPath)bundle, (DiagnosticId)bundleSha, true, DiagnosticArgument.Of(arguments), (DiagnosticPath)launch.attempt.logPath, DiagnosticHash.Of(pipeName)), (DiagnosticId)launch.attempt.attemptId);
					var startedAt = DateTimeOffset.Now;
					var stopwatch = Stopwatch.StartNew();
					using var process = Process.Start(start) ?? throw new CoordinatorException("NATIVE_START_FAILED", null);
					launch.attempt.Record("executing", null, null, null);
					ReportProgress("installerCompositeStateNativeRunning", null);
					await process.WaitForExitAsync();
					launch.progressJournal.Stop();
					DiagnosticJournal.Write(NativeExitEvent.Of(launch.attempt.attemptId, NativeLaunchKind.CompositeNative, process.ExitCode, stopwatch.ElapsedMilliseconds, launch.attempt.logPath), (DiagnosticId)launch.attempt.attemptId);
					ReportProgress("installerNativeCheckingResult", null);
					// Exit codes 3010 and 1641 are recorded as restart-required and thrown before
					// any readback happens.
					if (process.ExitCode == 3010 || process.ExitCode == 1641)
					{
						launch.attempt.Record("restart-required", process.ExitCode, null, null);
						throw new CoordinatorException("NATIVE_RESTART_REQUIRED", null);
					}
					var healthyAfter = MaintenanceHealthReader.Read().Healthy;
					var after = await NativeCompletionPolicy.SettleService(InstallationCatalog.Read, InstallationCatalog.Read(), null);
					var matched = NativeReceipt.Matches(receipt, after, healthyAfter);
					// The journal gets a null readback for nonzero exits and the match result
					// otherwise.
					bool? readback = process.ExitCode != 0 ? null : matched;
					DiagnosticJournal.Write(NativeReadbackEvent.Of(after, readback, null), (DiagnosticId)launch.attempt.attemptId);
					var classification = process.ExitCode != 0
						? NativeFailureClassifier.WithPreflight(NativeFailureClassifier.Classify(launch.attempt.logPath, process.ExitCode), NativeProcessGuard.DevicePreflight)
						: null;
					var unchanged = NativeInstallFailure.Unchanged(current, after);
					// This branch runs before the generic exit-code check, so a stopped device
					// service takes precedence. It needs no receipt match, a stopped service
					// afterwards, and ServiceStoppedByAttempt's verdict given whether the service
					// was already stopped before.
					if (!matched && NativeReceipt.DeviceServiceStopped(receipt, after, healthyAfter)
						&& NativeInstallFailure.ServiceStoppedByAttempt(process.ExitCode, classification?.Code, NativeReceipt.DeviceServiceStopped(receipt, current, healthyBefore)))
					{
						current = after;
						var finding = await NativeFailureProbe.RunAsync(launch.attempt.attemptId, startedAt, DateTimeOffset.Now, CancellationToken.None);
						var serviceCode = finding?.Code == "DEVICE_SERVICE_BLOCKED_BY_APP_CONTROL" ? "DEVICE_SERVICE_BLOCKED_BY_APP_CONTROL" : "DEVICE_SERVICE_START_FAILED";
						launch.attempt.Record("device-service-stopped", process.ExitCode, null, serviceCode);
						throw new CoordinatorException(serviceCode, NativeInstallFailure.Detail(process.ExitCode, unchanged, finding?.Line, launch.attempt.logPath,
							"device service: " + after.DeviceService.RuntimeState + (classification != null ? "\n" + classification.Line : "")));
					}
					if (process.ExitCode != 0)
					{
						// The classifier's code is used when there is one; otherwise the code
						// depends on whether the installation stayed unchanged.
						var failureCode = classification?.Code ?? NativeInstallFailure.Code(unchanged);
						launch.attempt.Record("failed", process.ExitCode, unchanged, failureCode);
						var finding = await NativeFailureProbe.RunAsync(launch.attempt.attemptId, startedAt, DateTimeOffset.Now, CancellationToken.None);
						throw new CoordinatorException(failureCode, NativeInstallFailure.Detail(process.ExitCode, unchanged, finding?.Line, launch.attempt.logPath, classification?.Line));
					}
					// Even a matching readback fails if the device mode or instance changed. In
					// that case current keeps the pre-run snapshot, because it is only replaced at
					// the next step.
					if (matched && NativeCompletionPolicy.DeviceModeChanged(current, after))
					{
						launch.attempt.Record("failed", process.ExitCode, false, "NATIVE_DEVICE_MODE_CHANGED");
						throw new CoordinatorException("NATIVE_DEVICE_MODE_CHANGED", NativeCompletionPolicy.DeviceModeDetail(current, after));
					}
					if (matched && NativeCompletionPolicy.DeviceInstanceChanged(current, after))
					{
						launch.attempt.Record("failed", process.ExitCode, false, "NATIVE_DEVICE_INSTANCE_CHANGED");
						throw new CoordinatorException("NATIVE_DEVICE_INSTANCE_CHANGED", NativeCompletionPolicy.DeviceInstanceDetail(current, after));
					}
					current = after;
					// A zero exit code whose readback does not match the receipt is recorded as
					// readback-unknown.
					if (!matched)
					{
						launch.attempt.Record("readback-unknown", process.ExitCode, null, null);
						throw new CoordinatorException("NATIVE_READBACK_MISMATCH", "exit " + process.ExitCode.ToString() + "\n" + launch.attempt.logPath);
					}
					launch.attempt.Record("completed", process.ExitCode, null, null);
				}
				finally
				{
					// The progress journal is disposed whether the launch succeeds or throws.
					launch.progressJournal?.Dispose();
				}
			}
			finally
			{
				workspace.burnGate.ReleaseComposite();
			}
		}

		internal void RenderIfOpen()
		{
			if (!workspace.closed)
				workspace.RenderResourcePresentation();
		}
	}

    private sealed class ToolProgress
	{
		public string toolProgress;

		public NativeApply apply;

        internal void ReportToolProgress(string key, int? percent)
		{
			var update = new ToolProgressUpdate { scope = this, key = key, percent = percent };
			apply.workspace.window.DispatcherQueue.TryEnqueue(update.Apply);
		}
	}

    private sealed class ToolProgressUpdate
	{
		public string key;

		public int? percent;

		public ToolProgress scope;

		internal void Apply()
		{
			// Applies only while the workspace is open, a command is active, and the progress bar
			// still belongs to this tool's request id.
			if (!scope.apply.workspace.closed && scope.apply.workspace.commandActive
				&& scope.apply.workspace.requestProgressId == scope.toolProgress)
				scope.apply.workspace.requestProgress.Update(
					scope.toolProgress, key, true, percent, null, scope.apply.workspace.RequestBarVisible);
		}
	}

    private sealed class NativeProgressUpdate
	{
		public string key;

		public int? percent;

		public NativeApply apply;

		internal void Apply()
		{
			// Like tool updates, but also requires nativeDisplay and checks against the native
			// progress request id.
			if (apply.nativeDisplay && !apply.workspace.closed && apply.workspace.commandActive && apply.workspace.requestProgressId == apply.progressRequest)
				apply.workspace.requestProgress.Update(apply.progressRequest, key, true, percent, null, apply.workspace.RequestBarVisible);
		}
	}

    private sealed partial class NativeAttempt
	{
		public string receiptDigest;

		public string logPath;

		public string attemptId;

		public NativeApply apply;

		/// <summary>
		/// Each state is written to the session record first, so an interrupted launch leaves
		/// its last known state behind, and then published to the composite change.
		/// </summary>
		internal void Record(string state, int? exitCode, bool? unchanged, string? code)
		{
			// The session record carries the stack id from the plan, the backend operation, the
			// current snapshot and the log path, so the state can be traced back to its attempt.
			NativeInstallSession.Record(apply.sessionDigest, Value(apply.selected.Plan, "stackId"),
				apply.backendOperationId, state, receiptDigest, exitCode, apply.current, apply.setupSession,
				logPath, attemptId);
			// No publish occurs when change is null; without an explicit code, SessionCode derives
			// one from the state and the unchanged flag.
			apply.change?.PublishNative(apply.sessionDigest, state,
				code ?? NativeInstallFailure.SessionCode(state, unchanged));
		}
	}
}
