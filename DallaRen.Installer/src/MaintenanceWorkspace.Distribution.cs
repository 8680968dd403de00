/*
 * Manages the distribution and first-run onboarding stages of the maintenance workspace. Each
 * package in a prepared distribution's native receipt is compared with an installation catalog
 * read to build stage rows. The drift check may cache those rows for the dependency tree, or the
 * tree rebuilds them on each render. ApplyDistributionNative captures the reviewed draft, target
 * and session digest. It checks them with Current before and after the coordinator prepares the
 * composite, may hand off to a tool update, then runs the composite launcher in the background.
 * Onboarding ties a FirstRunOnboarding flow to the current operation and target revision, and its
 * events re-render the form, notify the window and queue refreshes on the window's dispatcher.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>
    /// Builds one row per receipt package, in receipt order, from a single catalog snapshot, so
    /// every row reflects the same observation.
    /// </summary>
    private static NativeStageRow[] NativeStageRows(
        JsonElement receipt,
        NativeInstallationSnapshot native)
    {
        return NativeReceipt.Packages(receipt).Select(package =>
        {
            var component = NativeReceipt.Component(native, package.ComponentId);
            // A package counts as retained when the installed component already matches it. For
            // the maintenance component it also counts as retained when the receipt's revision
            // would be a downgrade of what is installed, so that component is shown as kept rather
            // than replaced.
            var retained = NativeReceipt.Matches(package, component)
                || package.ComponentId == ComponentIdentities.Maintenance.CatalogId
                    && NativeServicingPolicy.IsDowngrade(component, package.PackageRevision);
            return new NativeStageRow(
                package.ComponentId, package.Version, component.Installed,
                component.Version, retained);
        }).ToArray();
    }

    /// <summary>Reads one frozen Native coordinate and both installed/health owners together.</summary>
    private static Task<(NativeInstallationSnapshot Native, MaintenanceHealth Health, NativeStageRow[] Rows)>
        ObserveNativeStage(JsonElement receipt)
    {
        return Task.Run(() =>
        {
            // The catalog is read once and the same snapshot is passed to NativeStageRows, so the
            // rows and the returned Native value cannot disagree.
            var native = InstallationCatalog.Read();
            return (native, MaintenanceHealthReader.Read(), NativeStageRows(receipt, native));
        });
    }

    /// <summary>Reads the owner and the already-cached component coordinates together.</summary>
    private static Task<(NativeInstallationSnapshot Native, NativeStageRow[] Rows)>
        ObserveNativeStageRows(JsonElement receipt)
    {
        return Task.Run(() =>
        {
            // Same as ObserveNativeStage but without the health read, for callers that only need
            // the rows.
            var native = InstallationCatalog.Read();
            return (native, NativeStageRows(receipt, native));
        });
    }

    /// <summary>
    /// Builds the legacy per-render rows from the reviewed receipt and owner observation.
    /// </summary>
    private NativeStageRow[] LegacyNativeStageRows(JsonElement receipt)
    {
        // Records one probe per receipt package on every render. For a receipt with three
        // packages, each render adds 3 to nativeReceiptProbes.
        RenderMeter.Increment("nativeReceiptProbes", NativeReceipt.Packages(receipt).Count);
        // Uses the last stored observation instead of reading the catalog again, so the rows are
        // only as fresh as the last HasDistributionNativeChanges call.
        return NativeStageRows(receipt, distributionNativeObservation);
    }

    /// <summary>Whether the distribution's reviewed package revisions drifted from an owner read.</summary>
    private async Task<bool> HasDistributionNativeChanges()
    {
        var selected = selectedDistribution;
        // Without a selected distribution or a nativeReceipt property there is nothing to compare,
        // so the check reports no change.
        if (selected == null || !selected.Prepared.TryGetProperty("nativeReceipt", out var receipt)) return false;
        var observed = await ObserveNativeStage(receipt);
        // The observation is stored even when rows are not cached, because the legacy render path
        // and the composite summary both read distributionNativeObservation.
        distributionNativeObservation = observed.Native;
        if (CacheNativeRenderVerdict)
        {
            // When caching is on, these rows are the only ones RenderDistributionPlan uses, so the
            // plan shows what this check saw.
            distributionNativeRows = observed.Rows;
        }

        // Drift means the receipt no longer agrees with the observed install and health state. A
        // true result reports a change.
        return !NativeReceipt.Matches(receipt, observed.Native, observed.Health.Healthy);
    }

    /// <summary>Renders the dependency tree from the cached distribution's closed composite receipt.</summary>
    private void RenderDistributionPlan()
    {
        using (RenderMeter.Enter("distributionPlan"))
        {
            var selected = selectedDistribution;
            if (selected == null || !selected.Prepared.TryGetProperty("nativeReceipt", out var receipt)) return;
            // On the cached path the rows stay null until HasDistributionNativeChanges has run,
            // and the null check below then skips the native branch.
            var rows = CacheNativeRenderVerdict
                ? distributionNativeRows
                : LegacyNativeStageRows(receipt);
            if (rows == null) return;
            var native = InstallerTree.Node(dependencies, text("installerReleaseNativeStage"));
            foreach (var row in rows)
            {
                // The label key follows precedence: retained means keep, otherwise an installed
                // component is an upgrade, otherwise it is an add.
                var key = row.Retained ? "installerEditorKeep" : row.Installed ? "installerUpgrade" : "installerEditorAdd";
                var definition = ComponentIdentities.ByCatalog(row.ComponentId);
                native.Children.Add(InstallerTree.Node(dependencies,
                    $"{text(definition.LabelKey)} {(row.Retained ? row.CurrentVersion : (row.Installed ? $"{row.CurrentVersion} → " : "") + row.Version)} · {text(key)}", 1));
            }
            // The native node is added to the tree only after all its children are attached.
            dependencies.RootNodes.Add(native);
        }
    }

    private void RenderCompositeSummary()
    {
        // Children are cleared first, so an early return leaves the panel empty as well as
        // collapsed.
        compositeFacts.Children.Clear();
        var summary = compositeSummary;
        if (summary == null || selectedDistribution == null)
        {
            // compositeFactLines holds a text copy of what is displayed and is reset together with
            // the panel.
            compositeFactLines = [];
            compositeFacts.Visibility = Visibility.Collapsed;
            return;
        }
        var lines = new List<string>();
        // Line only adds a visual fact row. Row and Note also record the text in lines, so
        // compositeFactLines mirrors every displayed entry.
        void Line(string label, string value) => compositeFacts.Children.Add(InstallerParts.FactRow(label, value));
        void Note(string value, bool advisory) { compositeFacts.Children.Add(
            InstallerParts.StatusLine(advisory ? StatusKind.Caution : StatusKind.Info, value)); lines.Add(value); }
        void Row(string label, string value) { Line(label, value); lines.Add($"{label}: {value}"); }
        // The product row shows "current → new" only when a current version is known and differs.
        // Otherwise it shows just the summary version.
        if (summary.ProductVersion.Length > 0)
            Row(text("installerCompositeProduct"), productCurrentVersion.Length > 0 && productCurrentVersion != summary.ProductVersion
                ? $"{productCurrentVersion} → {summary.ProductVersion}" : summary.ProductVersion);
        if (summary.HasFrontend)
        {
            // An absent client yields an empty current version, so the client row shows only the
            // new frontend version.
            var current = distributionNativeObservation.Client.Installed ? distributionNativeObservation.Client.Version : "";
            Row(text("installerCompositeClient"), current.Length > 0 && current != summary.FrontendVersion
                ? $"{current} → {summary.FrontendVersion}" : summary.FrontendVersion);
        }
        if (summary.HasScope)
        {
            // Native and backend scopes are shown as informational notes, and the advisory that
            // follows is shown with the caution style.
            Note(text(CompositeReleaseSummary.ScopeKey("native", summary.NativeScope)), false);
            Note(text(CompositeReleaseSummary.ScopeKey("backend", summary.BackendScope)), false);
            Note(text("installerCompositeScopeAdvisory"), true);
        }
        if (summary.HasNativeDelivery)
        {
            Note(text("installerReleaseNativeImpact"), false);
        }
        // The tool update review note requires both a pending offer and a native delivery in this
        // summary.
        if (toolUpdateOffer != null && summary.HasNativeDelivery)
        {
            Note(text("installerToolUpdateReviewNote"), false);
        }

        compositeFactLines = lines.ToArray();
        // If no rows or notes were added, the panel stays collapsed even though a summary exists.
        compositeFacts.Visibility = compositeFacts.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderCompositeState()
    {
        var session = composite;
        // No session, or a session stamped for a different backend operation than the one shown,
        // hides the state line.
        if (session?.Stamp.BackendOperationId != operationId.Text)
        {
            compositeState.Text = "";
            compositeState.Visibility = Visibility.Collapsed;
            return;
        }

        var projection = session.Projection;
        // This local named text hides the text method, so the lookups below call this.text
        // explicitly.
        var text = this.text(projection.MessageKey);
        // The pattern combinators group the four states, and the && parts apply to all of them.
        // The no-rollback note is added only for those states once native work has settled and was
        // required.
        if (projection.State is CompositeChangeState.NativeIncomplete or CompositeChangeState.Failed
            or CompositeChangeState.Cancelled or CompositeChangeState.Unknown
            && projection.NativeSettled && session.NativeRequired)
            text += "\n" + this.text("installerCompositeNoRollback");
        // Error codes are appended only for Failed and Unknown, not for Cancelled or
        // NativeIncomplete.
        if (projection.ErrorCode.Length > 0 && projection.State is
            CompositeChangeState.Failed or CompositeChangeState.Unknown)
            text += "\n" + projection.ErrorCode;
        compositeState.Text = text;
        compositeState.Visibility = Visibility.Visible;
    }

    /// <summary>Only the current Native phase may open the Installer modal progress editor.</summary>
    private string? CompositeEditorKey()
    {
        var session = composite;
        // Returns no key when the session does not require native work or belongs to another
        // operation.
        if (session is not { NativeRequired: true } || session.Stamp.BackendOperationId != operationId.Text)
            return null;
        var projection = session.Projection;
        // Only these five states yield a key. Any other state returns null, so no editor opens.
        return projection.State is CompositeChangeState.NativeExecuting or CompositeChangeState.NativeVerified
            or CompositeChangeState.Failed or CompositeChangeState.NativeIncomplete
            or CompositeChangeState.Unknown
            ? projection.MessageKey : null;
    }

    /// <summary>Executes the backend check/verify/setup command for the exact ImmutableNative agreement.</summary>
    private async Task ApplyDistributionNative(string backendOperationId)
    {
        var selected = selectedDistribution;
        // Distributions without a windows delivery in their plan return without doing anything.
        if (selected == null || !selected.Plan.GetProperty("deliveries").TryGetProperty("windows", out _))
        {
            return;
        }

        // Called before any state is captured or the catalog is read, with the current pending
        // flag.
        NativeBurnGate.RefuseWhilePending(NativeWorkflowPending);
        // These values are captured at review time. Current compares them with the live fields
        // after each await to detect input that changed during the run.
        var revision = draft.Revision;
        var targetRevisionAtReview = targetRevision;
        var sessionDigest = distributionPlanDigest;
        var offlineSource = distributionOfflineDirectory;
        var reviewedTarget = Target();
        var credentials = Credentials();
        var current = await Task.Run(InstallationCatalog.Read);
        // A catalog read that reports an error code stops the apply before anything is stamped.
        if (current.ErrorCode.Length > 0) throw new CoordinatorException(current.ErrorCode);
        var installFolder = NativeLaunchArguments.CompositeInstallFolder(current);
        var preparedVariables = selected.Prepared;
        // Native work is required only when a reviewed receipt exists and the concordance reader
        // does not report a match. Without a receipt the composite is stamped as not needing
        // native work.
        var coordinatorReceipt = preparedVariables.TryGetProperty("nativeReceipt", out var reviewedReceipt)
            && !await Task.Run(() =>
                NativeReceiptConcordanceReader.Read(reviewedReceipt, 3, 2).Matches);
        await StampAsync(coordinatorReceipt);
        // The first staleness check runs before the coordinator is asked to prepare, and the
        // second runs after. The two throw with different sites, so a refusal shows which side of
        // PrepareComposite the change happened on.
        if (!Current(revision, targetRevisionAtReview, sessionDigest, reviewedTarget))
        {
            throw StaleInput.Changed(StaleInputSite.CompositeBeforePrepare,
                StaleInput.ChangedList(draft.Stamps(), DraftSemantics.Equals));
        }

        var prepared = await coordinator.CallAsync("PrepareComposite", new
        {
            sessionId = sessionDigest, offlineSource, reviewedChange = new { target = reviewedTarget, credentials }
        });
        if (!Current(revision, targetRevisionAtReview, sessionDigest, reviewedTarget))
        {
            throw StaleInput.Changed(StaleInputSite.CompositeAfterPrepare,
                StaleInput.ChangedList(draft.Stamps(), DraftSemantics.Equals), "PrepareComposite");
        }
        var preparedSummary = CompositeReleaseSummary.Parse(prepared);
        // A preparation that is incomplete or carries no native delivery is refused with a
        // coordinator error rather than launched.
        if (!preparedSummary.Complete || !preparedSummary.HasNativeDelivery)
            throw new CoordinatorException("COMPOSITE_PREPARATION_INCOMPLETE");
        // Deliver an exact tool update before composite Native changes.
        if (prepared.TryGetProperty("nativeReceipt", out var freshReceipt))
        {
            // The progress id is captured now, so tool update progress is published only while
            // this request still owns the bar.
            var toolProgress = requestProgressId;
            await UpdateToolBeforeNative(freshReceipt, current, sessionDigest, offlineSource,
                (state, percent) => PublishRequestProgress(toolProgress, state, percent));
            // Once the tool update has taken over, the composite launch is skipped entirely.
            if (toolUpdateHandedOver)
            {
                return;
            }
        }

        var change = composite;
        // The planning phase and the "preparing" progress are published before the launcher
        // starts, so the UI reflects the run before the bundle host reports in.
        change?.PublishNativePhase(sessionDigest, InstallPhase.Planning);
        RenderResourcePresentation();
        var setupSession = setupOptions.SessionId;
        var progressRequest = requestProgressId;
        var nativeDisplay = true;
        PublishRequestProgress(progressRequest, "installerCompositeStatePreparing", null);
        try
        {
            // The launcher runs off the UI thread. It reports the host process, applies facts to
            // the captured session, and is given Current so it can recheck the reviewed inputs
            // while running.
            await Task.Run(() => CompositeLauncher.RunAsync(sessionDigest, preparedSummary.NativeBundle, installFolder, backendOperationId,
                setupSession, progressRequest, hostProcessId => PublishCompositeHost(backendOperationId, hostProcessId),
                fact => change?.TryApply(fact), () => Current(revision, targetRevisionAtReview, sessionDigest, reviewedTarget),
                fact => change?.TryApply(fact) == true ? Task.CompletedTask : Task.CompletedTask));
        }
        finally
        {
            nativeDisplay = false;
            // The bar goes back to the generic working state only if the window is open, a command
            // is active and this request still owns the bar.
            if (!closed && commandActive && requestProgressId == progressRequest)
            {
                requestProgress.Update(progressRequest, "installerCoordinatorWorking", true,
                    visible: RequestBarVisible);
            }
        }
    }

    /// <summary>
    /// Onboarding is current only when its target operation matches the operation id shown now.
    /// </summary>
    private bool OnboardingCurrent =>
        onboarding is not null && onboarding.Target.OperationId == operationId.Text;

    /// <summary>
    /// The null-forgiving access relies on OnboardingCurrent having already checked onboarding for
    /// null.
    /// </summary>
    private bool OnboardingPending => OnboardingCurrent && !onboarding!.Complete;

    private FrameworkElement BuildOnboarding()
    {
        setupNickname.Text = text("installerOnboardingDefaultNickname");
        AutomationProperties.SetAutomationId(setupUsername, "SetupAdministratorUsername");
        AutomationProperties.SetAutomationId(setupNickname, "SetupAdministratorNickname");
        AutomationProperties.SetAutomationId(setupPassword, "SetupAdministratorPassword");
        AutomationProperties.SetAutomationId(setupConfirmation, "SetupAdministratorConfirmation");
        // Each control is paired with its validation key. setupValidation and setupTouched are
        // indexed by the string key, not by the control.
        foreach (var (field, key) in new (Control Control, string Field)[]
        {
            (setupUsername, "username"), (setupNickname, "nickname"),
            (setupPassword, "password"), (setupConfirmation, "confirmation")
        })
        {
            var message = Wrapped(14);
            setupValidation[key] = message;
            setupFields.Children.Add(field);
            setupFields.Children.Add(message);
            // A field is marked touched when it loses focus, and the render then shows its
            // validation message.
            field.LostFocus += (_, _) => { setupTouched.Add(key); RenderOnboarding(); };
        }

        setupFields.Children.Add(setupValidationSummary);
        setupCard = InstallerParts.Card(setupHelp, setupFields, setupStatus, setupError);
        setupCard.Visibility = Visibility.Collapsed;
        // All four actions start hidden, and none is made visible here.
        setupCreate = LocalizedButton("installerOnboardingCreate", async () => await SubmitFirstAdministrator(), true);
        setupBind = LocalizedButton("installerOnboardingBind", async () => await SubmitAIBinding(), true);
        setupSkip = LocalizedButton("installerOnboardingSkip", async () =>
        {
            // Skip and recheck do nothing when no flow exists.
            if (onboarding != null) await onboarding.SkipAsync();
        }, false);
        setupCheck = LocalizedButton("installerOnboardingRecheck", async () =>
        {
            if (onboarding != null) await onboarding.CheckAsync();
        }, false);
        foreach (var button in new[] { setupCreate, setupBind, setupSkip, setupCheck })
            button.Visibility = Visibility.Collapsed;
        // Every edit re-renders onboarding, so validation and button state follow the input.
        setupUsername.TextChanged += (_, _) => RenderOnboarding();
        setupNickname.TextChanged += (_, _) => RenderOnboarding();
        setupPassword.PasswordChanged += (_, _) => RenderOnboarding();
        setupConfirmation.PasswordChanged += (_, _) => RenderOnboarding();
        return setupCard;
    }

    private async Task EnsureOnboarding(JsonElement record, JsonElement observed)
    {
        // Operation, revision and credentials are captured before the first await. The checks that
        // follow drop the result if any of them moved while waiting.
        var boundOperation = operationId.Text;
        var boundRevision = targetRevision;
        var credentialSnapshot = Credentials();
        var identity = await FirstRunOnboardingPolicy.InspectCompletionAsync(record, observed, coordinator,
            credentialSnapshot);
        if (identity is null || closed || operationId.Text != boundOperation || targetRevision != boundRevision)
        {
            return;
        }

        // An existing current flow for the same environment and target id is kept, so repeated
        // calls do not restart onboarding.
        if (OnboardingCurrent && onboarding!.Target.EnvironmentId == identity.EnvironmentId
            && Value(onboarding.Target.Target, "id") == Value(identity.Target, "id"))
        {
            return;
        }

        // If the previous flow cannot be stopped, no new flow is created.
        if (!await StopOnboardingAsync())
        {
            return;
        }

        // The check is repeated because StopOnboardingAsync awaited, and the operation or revision
        // may have changed during it.
        if (closed || operationId.Text != boundOperation || targetRevision != boundRevision)
        {
            return;
        }

        // Captured OperationSnapshot is exactly "completed" here; every other safe phase returns above.
        var binding = new InstallerBindingSession(coordinator, identity, () => new
        {
            EnvironmentId = identity.EnvironmentId,
            Target = ForUpdate(identity.Target),
            Credentials = credentialSnapshot,
            OperationId = operationId.Text
        }, null);
        var flow = new FirstRunOnboarding(coordinator, identity, () => credentialSnapshot,
            binding,
            uri => uri.Scheme == Uri.UriSchemeHttps ? OpenUriAsync(uri) : Task.FromResult(false));
        // The flow is stored and its handlers attached before CheckAsync runs, so its first
        // Changed event is already handled.
        onboarding = flow;
        flow.Changed += () =>
        {
            RenderOnboarding();
            Notify();
            if (!flow.Complete)
            {
                // SetupWizard reaches Completed before Worker.Prepare installs the long-lived
                // platform.health/pull runners. Treat only its "installed" report as a delayed
                // eventless transition to healthd, then republish through the existing singleton.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(2000).ConfigureAwait(false);
                    await EnqueueDispatcher(() => Refresh(true)).ConfigureAwait(false);
                });
            }
            if (flow.Complete)
            {
                // These observations share the authenticated browser continuation boundary, but
                // their substates remain independent and may finish in either order.
                _ = Task.Run(async () =>
                {
                    await flow.AwaitBindingPresentationAsync().ConfigureAwait(false);
                    await EnqueueDispatcher(() =>
                        BindingRefresh.RevealOrderingGate.ReleaseAsync()).ConfigureAwait(false);
                });
                BindingRefresh.RevealBindingSnapshot(
                    BindingRefresh.FirstPassUntilVersionClosedAsync(
                        () => Task.FromResult(true),
                        ObserveBindingReadiness,
                        delay => Task.Delay(delay, servicesClosed.Token)),
                    async workspace =>
                    {
                        Notify("currentWorkspaceBinding", workspace);
                        RenderWorkspaceBinding();
                        // The browser continuation itself knows the phase-specific help text,
                        // so the same one-shot evidence can also reveal that cold observation.
                        await EnqueueDispatcher(BindingRefresh.RevealPresentationAsync)
                            .ConfigureAwait(false);
                    },
                    RenderWorkspaceBinding);
                // This event is disclosure only; the Installer tab remains reachable.
                Notify(new Uri("https://product.example/docs/post-install/"));
                // On completion, the health handoff flag, reset credential evidence and tool
                // update offer are cleared, so the later refreshes start from fresh observations.
                handoffHealthReady = false;
                // A successful local binding supersedes the one-shot administrator reset evidence;
                // fresh product/workspace observations below reveal their own states.
                revealedResetCredential = null;
                toolUpdateOffer = null;
                toolUpdateLabel.Text = "";
                // The complete binding answer is the healthd handoff evidence gate.
                BindingHealthGate.Pulse(() => EnqueueDispatcher(() =>
                    Refresh(forceHealth: SnapshotStale || health is not { Healthy: true })));
            }
            return;
        };
        flow.BindingCompleted += () =>
        {
            var refreshTask = EnqueueDispatcher(async () =>
            {
                // A completed binding creates the installer's own, inherited workspace root.
                pluginSource = new WorkspacePluginSource(AgentRoot, elevated);
                // The plugin source is replaced on every completed binding, but the runner is
                // created only the first time.
                pluginRunner ??= new WorkspacePluginRunner(pluginSource, pluginRunStateStore);
                await Refresh(forceHealth: true).ConfigureAwait(false);
            });
            // The refresh task is tracked, so a failure is written to the diagnostic journal
            // instead of being lost.
            _ = TrackBindingRefresh(refreshTask);
        };
        await flow.CheckAsync();
    }

    private async Task SubmitFirstAdministrator()
    {
        var flow = onboarding;
        // A missing or busy flow ignores the submission, which also absorbs repeated clicks.
        if (flow == null || flow.Busy)
        {
            return;
        }

        // Any validation error cancels the submission and marks every field touched, so all
        // messages show at once.
        if (AdministratorFormValidation.Validate(setupUsername.Text, setupNickname.Text,
                setupPassword.Password, setupConfirmation.Password).Count > 0)
        {
            setupTouched.UnionWith(setupValidation.Keys);
            RenderOnboarding();
            return;
        }

        var secret = setupPassword.Password;
        // Both password boxes are cleared before the request is sent, whatever the result.
        setupPassword.Password = "";
        setupConfirmation.Password = "";
        try
        {
            // Username and nickname are trimmed. The password is passed exactly as typed.
            await flow.CreateAsync(setupUsername.Text.Trim(), secret, setupNickname.Text.Trim());
        }
        finally
        {
            secret = "";
        }
    }

    private async Task SubmitAIBinding()
    {
        var flow = onboarding;
        if (flow == null || flow.Busy)
        {
            return;
        }

        // Binding skips form validation, reuses the password box, and clears both boxes before
        // calling BindAsync.
        var secret = setupPassword.Password;
        setupPassword.Password = "";
        setupConfirmation.Password = "";
        try
        {
            await flow.BindAsync(setupUsername.Text.Trim(), secret);
        }
        finally
        {
            secret = "";
        }
    }

    /// <summary>
    /// The same facts NativeApply checks: the page, the draft, the target and the reviewed session.
    /// They are stamped on the draft, so a refusal names each one that moved.
    /// </summary>
    private bool Current(int revision, int targetRevisionAtReview, string sessionDigest, object reviewedTarget)
    {
        // Each stamp pairs the reviewed value with the live one: closed against false, draft and
        // target revisions against their current values, and the session digest against the
        // current plan digest.
        draft.Stamp((StaleInputChange.Closed, false, closed), (StaleInputChange.Draft, revision, draft.Revision),
            (StaleInputChange.Target, targetRevisionAtReview, targetRevision),
            (StaleInputChange.Selection, sessionDigest, distributionPlanDigest));
        // Any pair that differs under DraftSemantics.Equals makes the inputs stale.
        return StaleInput.ChangedList(draft.Stamps(), DraftSemantics.Equals).Length == 0;
    }

    /// <summary>Opens the composite change for the reviewed session; native work is needed only when the machine differs from the receipt.</summary>
    private Task StampAsync(bool nativeRequired)
    {
        // The session is stamped with the current plan digest, which RenderCompositeState and
        // CompositeEditorKey compare with the displayed operation id.
        composite = new CompositeChangeSession(new CompositeChangeStamp(distributionPlanDigest), nativeRequired);
        return Task.CompletedTask;
    }

    /// <summary>Progress from a background run reaches the bar only while its request still owns it.</summary>
    private void PublishRequestProgress(string progressId, string key, int? percent) =>
        window.DispatcherQueue.TryEnqueue(() =>
        {
            // Checked on the UI thread when the work runs, not when it was queued, so a request
            // that lost the bar in between publishes nothing.
            if (!closed && commandActive && requestProgressId == progressId)
                requestProgress.Update(progressId, key, true, percent, null, RequestBarVisible);
        });

    /// <summary>The bundle host is running, so the bar moves from preparing to the native run.</summary>
    private void PublishCompositeHost(string backendOperationId, int hostProcessId) =>
        PublishRequestProgress(requestProgressId, "installerCompositeStateNativeRunning", null);

    /// <summary>Runs UI work on the window's thread and completes when that work has.</summary>
    private Task EnqueueDispatcher(Func<Task> work)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The TaskCompletionSource runs its continuations asynchronously, so awaiting code does
        // not resume inline on the dispatcher callback.
        if (!window.DispatcherQueue.TryEnqueue(async () =>
            {
                try { await work(); done.TrySetResult(); }
                catch (Exception exception) { done.TrySetException(exception); }
            }))
            done.TrySetCanceled();
        return done.Task;
    }

    /// <summary>Tells the window what the onboarding flow changed.</summary>
    public event Action<string, object?>? Notified;
    /// <summary>
    /// Notifications use the keys "onboarding", "link" or a caller-given key, and the value carries
    /// the payload.
    /// </summary>
    private void Notify() => Notified?.Invoke("onboarding", null);
    private void Notify(string key, object? value) => Notified?.Invoke(key, value);
    private void Notify(Uri link) => Notified?.Invoke("link", link);

    /// <summary>The preview answers the browser itself; otherwise the system opens the link.</summary>
    private Task<bool> OpenUriAsync(Uri uri) =>
        previewBindingBrowser?.Invoke(uri) ?? Launcher.LaunchUriAsync(uri).AsTask();

    /// <summary>
    /// The snapshot is stale only before the first health read. After that, only forceHealth
    /// triggers another read.
    /// </summary>
    private bool SnapshotStale => health is null;

    /// <summary>Reads the maintenance health again when asked or when none was read, then the task.</summary>
    private async Task Refresh(bool forceHealth)
    {
        // Health is read off the UI thread, and a window closed meanwhile stops the refresh before
        // any state changes.
        if (forceHealth || SnapshotStale) health = await Task.Run(MaintenanceHealthReader.Read);
        if (closed) return;
        // The handoff flag follows the latest health read before the operation is refreshed.
        handoffHealthReady = health.Healthy;
        await RefreshOperation();
    }

    /// <summary>
    /// The throw sits inside the returned function, so reading the property never fails, and each
    /// call fails only if no onboarding flow exists then.
    /// </summary>
    private Func<Task<JsonElement>> ObserveBindingReadiness => () => onboarding is { } flow
        ? coordinator.CallAsync("InspectAIBinding", new
        {
            target = flow.Target.Target, environmentId = flow.Target.EnvironmentId,
            operationId = flow.Target.OperationId, credentials = Credentials()
        })
        : throw new CoordinatorException("ONBOARDING_UNAVAILABLE");

    private void RenderWorkspaceBinding() => RenderOnboarding();

    /// <summary>A failed refresh after binding is journaled rather than left unobserved.</summary>
    private static async Task TrackBindingRefresh(Task refresh)
    {
        try { await refresh; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            DiagnosticJournal.Write(UnhandledErrorEvent.From("binding-refresh", exception));
        }
    }

    /// <summary>The installer's own workspace root, created by a completed binding.</summary>
    private static string AgentRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaRen", "Agent");

    /// <summary>
    /// Run state is kept under the agent root, next to the workspace the binding creates.
    /// </summary>
    private static string pluginRunStateStore => Path.Combine(AgentRoot, "plugin-runs");

    /// <summary>The binding follows the freshest record of the identity's target: the bound task's, when it is the same entry.</summary>
    private JsonElement ForUpdate(JsonElement target) =>
        operationTarget is { } bound && EnvironmentCatalog.SameEntry(bound, target) ? bound : target;
}
