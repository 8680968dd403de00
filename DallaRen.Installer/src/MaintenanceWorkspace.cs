/*
 * Holds the state and wiring of a maintenance workspace: many fields for controls, in-flight
 * requests and revision counters, the upfront activation-code flow, and the constructor. The
 * constructor builds every control and page once and registers the pages with AddPage. It routes
 * the backup, uninstall and ownership sub-workspaces into the shared feedback bar and navigation
 * events. It also creates a dispatcher timer that polls the current operation. In the activation
 * flow, BuildUpfrontActivation creates the button, OpenUpfrontActivation asks for a code in a
 * password dialog, AcceptUpfrontActivation stores it, and RenderUpfrontActivation refreshes the
 * button. Counters such as targetRevision let code that resumes after an await detect that the
 * target changed in the meantime.
 */
namespace DallaRen.Installer;

using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Text.Json;

sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    MaintenanceUpdateOffer toolUpdateOffer;
    bool toolUpdateHandedOver;
    ToolUpdateResume resumeSession;
    bool toolUpdateResumeVerified;
    Dictionary<string, InstallerLayout> utilityLayouts =
        [];
    Dictionary<string, Button> utilityBacks =
        [];
    Dictionary<Button, Panel> buttonParents =
        [];

    Button diagnoseButton;
    TextBox existingAddress;
    InstallerParts.StatusLinePart existingLine;
    StackPanel existingFacts;
    Button checkExistingAddress;
    Button copyExistingAddress;
    Button launchExistingClient;
    JsonElement? existingConnection;
    int existingConnectionRevision;
    bool existingChecking;
    bool existingFailed;
    bool existingNeedsAddress;
    AnnouncementGate connectionAnnouncements = new();
    Grid moduleGrid;

        InstallerLayout deploymentLayout;
    TextBlock deploymentTarget;

    HashSet<string> newerInstalledModules;
    bool tickInstalledForUpgrade;
    HashSet<string> tickedByUpgrade;
    internal Task channelLoad;
    TextBlock backupTargetLabel;
    TextBlock diagnosticTargetLabel;
    TextBlock operationTargetLabel;
    TextBlock operationNext;
    JsonElement? planDescription;
    string lastErrorCode, lastErrorDetail, requestedAction;
    (string instance, string publicKey)? claimBinding;
    bool claimRequested;
    bool checkOnly;
    Action feedbackActionInvoke;
    string feedbackActionLabel;

    /// <summary>
    /// Creates the activation button and returns its labelled wrapper rather than the button, so
    /// RenderUpfrontActivation can collapse the whole row. Until this has run, both
    /// upfrontActivationButton and upfrontActivationField are null and RenderUpfrontActivation does
    /// nothing.
    /// </summary>
    FrameworkElement BuildUpfrontActivation()
    {
        upfrontActivationButton = new()
        {
            MinWidth = 144,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetAutomationId(
            upfrontActivationButton,
            "DeploymentActivation");
        // The handler only awaits OpenUpfrontActivation, which applies its own guards, so a click
        // while a command runs or a dialog is open returns at once.
        upfrontActivationButton.Click += async (_, _) =>
            await OpenUpfrontActivation();
        // Putting the button in lockedInputs places it in the same list as the editor's other
        // inputs.
        lockedInputs.Add(upfrontActivationButton);
        upfrontActivationField = LabelledField(
            "installerTaskActivationLabel",
            upfrontActivationButton);
        // Drops any fieldHeaders entry whose Field is the button itself, so the button keeps no
        // header entry of its own in that list after LabelledField has run.
        fieldHeaders.RemoveAll(field => field.Field == upfrontActivationButton);
        return upfrontActivationField;
    }

    void RenderUpfrontActivation()
    {
        // Both the button and its wrapper must exist before rendering. Calling this before
        // BuildUpfrontActivation is harmless and changes nothing.
        if (upfrontActivationField is null ||
            upfrontActivationButton is null)
        {
            return;
        }

        // When ActivationCodeRequired is false the entire labelled field collapses, not just the
        // button.
        upfrontActivationField.Visibility = ActivationCodeRequired
            ? Visibility.Visible
            : Visibility.Collapsed;
        // A code that is empty or only whitespace counts as not supplied, so "" or "  " both show
        // the installerHomeActivate label.
        var supplied = !string.IsNullOrWhiteSpace(upfrontActivationCode);
        var label = text(supplied
            ? "installerEditorActivationReady"
            : "installerHomeActivate");
        upfrontActivationButton.Content = label;
        // The button is disabled while a command runs, and also while the dialog is open, because
        // OpenUpfrontActivation sets upfrontActivationAsking before it calls this method.
        upfrontActivationButton.IsEnabled = !commandActive &&
            !upfrontActivationAsking;
        // The automation name tracks the visible label, so assistive tools read the same ready or
        // activate state the user sees.
        AutomationProperties.SetName(upfrontActivationButton, label);
        // The tooltip follows the same supplied test. It offers to change a code once one is held,
        // and shows the dialog help otherwise.
        ToolTipService.SetToolTip(
            upfrontActivationButton,
            text(supplied
                ? "installerEditorActivationChange"
                : "installerEditorActivationDialogHelp"));
        // A new label can change the button's width, so the channel row is laid out again using
        // the release card's current width, or 0 when the card has not been built.
        ArrangeChannelRow(releaseCard?.ActualWidth ?? 0);
    }

    /// <summary>
    /// Silently ignores any code that HomeActivation.CanSubmit rejects. An accepted code is stored
    /// trimmed, so surrounding spaces never reach upfrontActivationCode. The deployment editor is
    /// then re-rendered.
    /// </summary>
    void AcceptUpfrontActivation(string code)
    {
        if (!HomeActivation.CanSubmit(code))
        {
            return;
        }
        upfrontActivationCode = code.Trim();
        RenderDeploymentEditor();
    }

    /// <summary>
    /// Returns without showing anything if a command is running, the workspace is closed, a dialog
    /// is already open, or no code is required. The upfrontActivationAsking check stops a second
    /// dialog from stacking on the first.
    /// </summary>
    async Task OpenUpfrontActivation()
    {
        if (commandActive || closed || upfrontActivationAsking ||
            !ActivationCodeRequired)
        {
            return;
        }
        // Set before the dialog appears, so a repeated click returns at the guard above, and so
        // the render below disables the button.
        upfrontActivationAsking = true;
        // Captures the target revision so an answer given after the target changed can be detected
        // and discarded.
        var revision = targetRevision;
        // A PasswordBox keeps the typed code masked. Its reference is published in
        // upfrontActivationInput only for the time the dialog is open.
        var input = new PasswordBox
        {
            PlaceholderText = text("installerTaskActivationPlaceholder"),
            MinWidth = 144
        };
        upfrontActivationInput = input;
        AutomationProperties.SetName(
            input,
            text("installerTaskActivationLabel"));
        AutomationProperties.SetAutomationId(
            input,
            "DeploymentActivationCode");
        var dialog = InstallerDialog.Create(
            workspaceRoot.XamlRoot,
            text("installerHomeActivateTitle"),
            DialogKind.Confirm,
            [
                InstallerDialog.Paragraph(
                    text("installerEditorActivationDialogHelp")),
                InstallerDialog.Field(
                    text("installerTaskActivationLabel"),
                    input)
            ],
            text("installerEditorActivationUse"),
            text("installerCancel"));
        upfrontActivationDialog = dialog;
        // The primary button starts disabled and tracks HomeActivation.CanSubmit on every change.
        // AcceptUpfrontActivation repeats the same check, so an invalid code is never stored.
        dialog.IsPrimaryButtonEnabled = false;
        input.PasswordChanged += (_, _) =>
            dialog.IsPrimaryButtonEnabled =
                HomeActivation.CanSubmit(input.Password);
        // Focus is moved to the code box once the dialog is open, so the user can type
        // immediately.
        dialog.Opened += (_, _) => input.Focus(FocusState.Programmatic);
        // Re-renders now that upfrontActivationAsking is true, which greys out the activation
        // button while the dialog is shown.
        RenderUpfrontActivation();
        try
        {
            // The code is applied only if the primary button was chosen and, after the await, the
            // workspace is still open, the target revision is unchanged, no command has started,
            // and a code is still required. If any of these changed while the dialog was open, the
            // answer is dropped.
            if (await DialogGate.ShowAsync(dialog) ==
                    ContentDialogResult.Primary &&
                !closed && revision == targetRevision && !commandActive &&
                ActivationCodeRequired)
            {
                AcceptUpfrontActivation(input.Password);
            }
        }
        finally
        {
            // Runs whether the dialog succeeds or ShowAsync throws. The entered password is wiped
            // from the box, the dialog references are released, and the asking flag is reset so
            // the button can reopen the dialog. After acceptance the code is held only in
            // upfrontActivationCode.
            input.Password = "";
            upfrontActivationInput = null;
            upfrontActivationDialog = null;
            upfrontActivationAsking = false;
            // No re-render once the workspace is closed, since its controls are no longer shown.
            if (!closed)
            {
                RenderDeploymentEditor();
            }
        }
    }

    /// <summary>
    /// True only while OpenUpfrontActivation is between its guard and its finally block.
    /// </summary>
    bool upfrontActivationAsking;
    Button upfrontActivationButton;
    /// <summary>
    /// The input and the dialog below are non-null only while a dialog is open, and are cleared in
    /// OpenUpfrontActivation's finally block.
    /// </summary>
    PasswordBox upfrontActivationInput;
    ContentDialog upfrontActivationDialog;
    bool deploymentFlow;
    readonly Dictionary<InstallerLayout, DeploymentHeader>
        deploymentHeaders = [];

    readonly Dictionary<InstallerLayout, string> deploymentStepperSignatures = [];
    IReadOnlyList<StepState> taskFlowSteps;
    InstallerLayout targetLayout, operationLayout;

    readonly TreeView dependencies;
    readonly TextBox environmentName;
    readonly TextBlock selectionHint;
    readonly CheckBox purgeModuleData;
    readonly TextBlock removalDataHint;
    readonly StackPanel localRuntimeOptions;
    readonly StackPanel targetResult;
    readonly StackPanel workloadPage, settingsPage;
    readonly List<(Button Button, string Name)> editorTabs;
    string editorTab;
    Button claimTarget;

    Button checkTarget;
    string targetErrorCode;

    bool syncingChoices, targetAvailable, targetInspectionFresh;

    readonly ModuleRecommendations moduleRecommendations;
    readonly Dictionary<string, bool> planDependencies;
    readonly Dictionary<string, bool> moduleAllowed;
    readonly List<Control> lockedInputs;
    Button targetCancel, deploymentCancel;
    StackPanel integrationIntro;
    bool releaseWorking;

    FrameworkElement operationField;
    readonly Grid operationRow;
    InstallerParts.StepperPart modulesStepper;
    string modulesStepperSignature;
    InstallerParts.SectionPart detectionSection, detailsSection, beforeSection;
    Expander planTechnicalDetails;
    readonly StackPanel detectionFacts;

    RadioButton localChoice;
    RadioButton remoteChoice;
    Expander packageSettings;

    FrameworkElement baseResourceFields;
    /// <summary>
    /// Starts as "" in the constructor and holds the trimmed code once one is accepted.
    /// RenderUpfrontActivation treats whitespace-only text as no code.
    /// </summary>
    string upfrontActivationCode;
    FrameworkElement upfrontActivationField;

    string automaticStoredName, automaticShownName;
    const bool CachePlanSummary = true;
    ProductPlanSummary parsedPlan;
    InstallerParts.SectionPart restoreSection;
    readonly StackPanel restoreFacts;
    Button openBlockingTask;
    readonly StackPanel targetPassphraseFields;
    readonly TextBlock targetNote;

    readonly List<(FrameworkElement Field, string Name, string Note)>
        fieldHeaders;
    readonly Dictionary<string, double> primaryWidths;

    readonly InstallerComboBox productVersionChoice;
    readonly DataTemplate productVersionLabelTemplate;

    readonly TextBlock installedProduct, productSelectionNote;
    readonly TextBox productFailureOutput;
    readonly List<JsonElement> productReleases;

    StackPanel productVersionPanel;
    Button moreProductVersions;
    Button productDetails;
    string chosenProductVersion, productHistoryKey, productSelectionAction,
        productCurrentVersion;
    ProductHistoryState productHistoryState;
    bool productHistorySupported, settingProductVersion, productSelectionValid;
    int productHistoryPages, productHistoryPage;
    int productSelectionRevision, productCheckRequest;
    bool productSelectionChecking, productSelectionAddsServer;
    Task productSelectionWorker;
    CancellationTokenSource productSelectionCancellation;
    Expander productFailureDetails;

    readonly Dictionary<string, string[]> productDependencyReasons;

    readonly InstallerComboBox releaseChannel, releaseVersion;

    readonly TextBox releaseOffline;
    readonly TextBlock releaseHint;
    readonly TextBlock releaseHintSummary, productSelectionSummary;
    InstallerParts.SectionPart releaseInformation, sizesSection;
    StackPanel advisoryPanel;
    string distributionPlanDigest, distributionOfflineDirectory,
        distributionResourceDirectory;
    PreparedRelease selectedDistribution;
    NativeInstallationSnapshot distributionNativeObservation;
    CompositeChangeSession composite;
    readonly StackPanel compositeFacts;
    readonly TextBlock compositeState;
    string[] compositeFactLines;
    readonly NativeBurnGate burnGate;
    NativeStageRow[] distributionNativeRows;
    JsonElement? releaseCatalog, catalogModules, resolvedDownload;
    JsonElement resolvedAdvisories;
    JsonElement[] recommendedStacks;
    string recommendedProductVersion;
    TextBlock versionLabel;
    FrameworkElement advancedRow;
    Grid licenseChannelRow;
    StackPanel channelField;
    Grid hintRow, versionRow;
    Button packagesButton, packagesIcon;
    bool stableUnpublished;
    CompositeReleaseSummary compositeSummary;
    string[] channelChoices;
    string chosenChannel, loadedCatalogKey;
    string[] rememberedCatalogModules;
    bool settingChannel, settingRelease;
    CancellationTokenSource releaseCancellation;
    Button refreshRelease;
    Border releaseCard;
    FirstRunOnboarding onboarding;
    readonly List<FirstRunOnboarding> retiredOnboarding = [];
    readonly TextBox setupUsername;
    readonly TextBox setupNickname;
    readonly PasswordBox setupPassword;
    readonly PasswordBox setupConfirmation;
    readonly StackPanel setupFields;
    readonly Dictionary<string, TextBlock> setupValidation;
    readonly HashSet<string> setupTouched;
    readonly TextBlock setupValidationSummary;
    readonly TextBlock setupHelp;
    readonly TextBlock setupStatus;
    readonly TextBlock setupError;
    Border setupCard;
    Button setupCreate, setupBind, setupSkip, setupCheck;
    Func<Uri, Task<bool>> previewBindingBrowser;

    readonly Window window;
    readonly Func<string, string> text;
    readonly ICoordinatorClient coordinator;
    readonly SetupLaunchOptions setupOptions;

    readonly MaintenanceDraft draft;
    readonly RuntimeBackupWorkspace runtimeBackups;
    readonly RuntimeUninstallWorkspace runtimeUninstall;
    readonly OwnershipWorkspace ownership;
    readonly ContentControl navigation;
    readonly Grid workspaceRoot;

    readonly InfoBar feedback;
    InstallerLayout feedbackLayout;
    ContentControl requestProgressHost;
    readonly ProgressDisplay requestProgress;
    string requestProgressId;
    bool progressUnsupported;
    readonly Dictionary<string, FrameworkElement> pages;

    readonly InstallerLabels registry;
    readonly Dictionary<string, CheckBox> modules, moduleCards;
    readonly Dictionary<string, Microsoft.UI.Xaml.Controls.TextBlock>
        moduleStates;
    readonly Dictionary<string, ComboBox> preferences;

    readonly InstallerComboBox transport, authentication, platform, action;
    readonly TextBox targetId, host, user, hostKey, privateKey;
    readonly NumberBox port;
    readonly InstallerComboBox servicePorts;
    readonly PasswordBox password, passphrase, sudoPassword, secretValues, activation;
    readonly TextBox releaseDirectory, baseReleaseDirectory, runtimeDirectory,
        operationId, recoveryOf, connectionUrl;
    readonly TextBlock connectionStatus;

    readonly HashSet<string> connectionChecked;
    readonly TextBox configuration;
    readonly StackPanel sshFields, passwordFields, keyFields, diagnosticsCards;

    readonly InstallerComboBox backups;
    readonly InstallerComboBox recentOperations;
    readonly StackPanel restoreSelectionPanel;
    readonly ListView restoreModules;
    readonly CheckBox confirmRestore;
    readonly TextBlock status, restoreImpact, resourceSummary,
        planSummary, operationSummary, operationRelations, rollbackNote;
    readonly TextBox planOutput, operationOutput, diagnosticOutput, eventOutput;
    readonly ProgressDisplay progress;
    readonly Button apply;
    ReleaseOutcome lastOutcome;
    bool applying, planDiscardedNotice;
    bool settingAction;
    int programmaticInput;
    /// <summary>
    /// Replaceable hook for finding a process that blocks a folder; it defaults to
    /// NativeProcessGuard.Find.
    /// </summary>
    internal Func<string, ProcessBlocker> ProcessFind = NativeProcessGuard.Find;
    /// <summary>
    /// By default, asks a client to exit through a fixed named event. The Local\ prefix places that
    /// event in the current session's kernel object namespace.
    /// </summary>
    internal Func<string, bool> ProcessRequestExit = folder =>
        NativeProcessGuard.RequestExit(folder, "Local\\DallaRenClientShutdownEvent");

    Button resume, recovery, openParent, openChild, restorePlan, cancelOperation;
    ComboBoxItem rollbackItem;
    bool rollbackAllowed;
    Expander deploymentAdvanced;
    /// <summary>
    /// Created once in the constructor from the window's dispatcher queue, so its ticks run on the
    /// UI thread.
    /// </summary>
    readonly DispatcherQueueTimer timer;

    JsonElement? inspection, resource, operationTarget, currentOperation;
    IReadOnlyList<BackupSelection> backupData;
    BackupSelection selectedBackup;
    TextBlock backupTechnical, backupIntro, backupFullHint, backupCoverage;
    InstallerParts.StatePanelPart backupListLine;
    StackPanel backupFacts;
    Expander backupDetailsExpander, diagnosticsDetails;
    Button refreshBackups, startServices;
    TextBlock startServicesNote;

    BackupListState backupList;
    string backupFailureCode, commandTask;
    ClientRunningRefusal clientRunning;
    internal Task clientExit;

    bool busyNotice;
    (string Task, string Module, string Action, string Revision) observedOperation;
    Action tierChanged;

    long sequence;
    /// <summary>
    /// targetRevision is compared before and after the activation dialog, so any change to it
    /// during the await discards the entered code.
    /// </summary>
    int targetRevision, connectionRevision;
    long operationObservationRevision, completionObservationRevision,
        operationSelectionRevision;
    /// <summary>
    /// commandActive, pollActive and closed together decide whether a timer tick polls; closed also
    /// stops activation dialogs from opening or applying.
    /// </summary>
    bool commandActive, pollActive, closed, cancellationSettled, updatingBackup;

    readonly TaskPollPolicy.Tracker pollTracker = new();
    bool pollRetrying, taskMissing;
    IDisposable observationPower;

    StackPanel operationStages, resultRows, recoveryChoices;
    TextBlock operationFacts, readbackFacts;
    TextBlock taskNotice, taskError;
    StackPanel operationStepDetails;
    InstallerParts.StateHeaderPart taskHeader;
    StackPanel taskFailure;
    InstallerParts.StatusLinePart taskFailureLine;
    TextBlock taskFailureHelp, taskFailureWhere, taskFailureSupport;
    TextBlock taskConnectHint;
    Expander taskDetails;
    string taskDetailsFor, taskBusyKey;
    (string Code, DateTime Observed)? reconnectFailure;
    StackPanel reconnectBlock;
    TextBlock reconnectLine, reconnectCode;
    Border taskConnection, taskLicense;
    Button reconnectTask, returnTask, launchTask, activateTask,
        cancelPreparationTask, removeLocalTask, abandonTask, abandonUpgradeTask;
    bool operationConnected, completionVerified, completionChecking,
        completionReadbackVerified;
    Expander recoveryOptions;
    Border taskResults;
    string lastEventAt;
    readonly TaskCancelGate cancelGate = new();
    bool cancelAsking, abandonSending;

    ActivationStage activationStage;
    string activationStageTask;
    (string Username, string Activation)? pendingActivation;
    int previewCredentialPrompts;
    readonly AnnouncementGate taskAnnouncements = new();
    string announcedTask;

    const double HintLineHeight = 20;
    /// <summary>
    /// These internal hooks are not assigned in the constructor and stay null until something sets
    /// them.
    /// </summary>
    internal Func<Task> PreviewApplyStep;
    internal Func<string, Task<bool>> PreviewHostKeyAnswer;

    bool previewClientExited;
    JsonElement? runtimeStartup;
    int runtimeStartupTarget;
    bool runtimeStartupUpdating;
    CheckBox runtimeLoginEnabled;
    StackPanel runtimeStartupPanel;
    TextBlock runtimeStartupHint;
    DispatcherQueueTimer servicesTimer;
    /// <summary>
    /// Created with the workspace, so a cancellation token for service polling exists before
    /// InitializeServiceMonitor runs.
    /// </summary>
    readonly CancellationTokenSource servicesClosed = new();
    bool servicesPolling, servicesReadFailed, servicesStaleDisplayed;
    long servicesObservation;
    DateTimeOffset? servicesObservedAt;
    DateTimeOffset servicesNextPoll;
    int servicesFailures, servicesObservedTarget;
    TextBlock servicesMonitorNote;
    InstallerParts.StatePanelPart servicesSummary;
    StackPanel servicesActions;
    readonly Dictionary<string, Button> servicesButtons;
    JsonElement? servicesNetwork;
    JsonElement? servicesLifecycle;
    internal Func<Task<bool>> PreviewServiceConfirmation;
    internal Func<bool> HomeCommandActive;
    internal Func<bool> ServicesPageShown;
    bool mutationInFlight, cancellationAttempted, handoffHealthReady;
    string mutationFailureCode, revealedResetCredential;
    MaintenanceHealth health;
    readonly TextBlock toolUpdateLabel = new();
    /// <summary>
    /// Read once at construction; Environment.IsPrivilegedProcess reports whether the process runs
    /// with administrator or root rights.
    /// </summary>
    readonly bool elevated = Environment.IsPrivilegedProcess;
    WorkspacePluginSource pluginSource;
    WorkspacePluginRunner pluginRunner;

    /// <summary>
    /// Builds every page once; the window only navigates between them. The coordinator is the
    /// window's: dallaren-deploy.exe beside the exe, or the preview's PreviewCoordinatorClient.
    /// </summary>
    internal MaintenanceWorkspace(Window window, ICoordinatorClient coordinator, Func<string, string> text,
        SetupLaunchOptions setupOptions)
    {
        // Construction order matters: all controls and collections are created before the Build
        // methods run, because those methods fill in and reference them.
        this.window = window;
        this.coordinator = coordinator;
        this.text = text;
        this.setupOptions = setupOptions;
        // The label registry and the progress displays receive the same text lookup, so every page
        // resolves its label keys the same way.
        draft = new();
        registry = new(text);
        burnGate = new();
        moduleRecommendations = new();
        (pages, modules, moduleCards, moduleStates, preferences) = ([], [], [], [], []);
        (planDependencies, moduleAllowed, productDependencyReasons, primaryWidths) = ([], [], [], []);
        (setupValidation, servicesButtons, editorTabs, lockedInputs, fieldHeaders) = ([], [], [], [], []);
        (productReleases, setupTouched, connectionChecked) = ([], [], []);
        (newerInstalledModules, tickedByUpgrade) = ([], []);
        // Both tasks start completed, so anything that awaits them before real work has begun
        // continues at once.
        productSelectionWorker = channelLoad = Task.CompletedTask;
        (chosenProductVersion, productCurrentVersion, productHistoryKey, productSelectionAction) = ("", "", "", "");
        (targetErrorCode, lastErrorCode, lastErrorDetail, commandTask, loadedCatalogKey) = ("", "", "", "", "");
        (distributionPlanDigest, distributionOfflineDirectory, distributionResourceDirectory) = ("", "", "");
        (upfrontActivationCode, backupFailureCode, editorTab) = ("", "", "installerEditorModules");
        // No backups are known until a backup list is loaded.
        backupData = [];

        (dependencies, moduleGrid, operationRow, workspaceRoot, navigation) = (new(), new(), new(), new(), new());
        (environmentName, targetId, host, user, hostKey, privateKey) = (new(), new(), new(), new(), new(), new());
        (releaseDirectory, baseReleaseDirectory, runtimeDirectory, operationId, recoveryOf, connectionUrl) =
            (new(), new(), new(), new(), new(), new());
        (configuration, releaseOffline, productFailureOutput, existingAddress) = (Output(), new(), Output(), new());
        (planOutput, operationOutput, diagnosticOutput, eventOutput) = (Output(), Output(), Output(), Output());
        (setupUsername, setupNickname) = (new(), new());
        (password, passphrase, sudoPassword, secretValues, activation, setupPassword, setupConfirmation) =
            (new(), new(), new(), new(), new(), new(), new());
        (transport, authentication, platform, action, servicePorts) = (new(), new(), new(), new(), new());
        (productVersionChoice, releaseChannel, releaseVersion, backups, recentOperations) =
            (new(), new(), new(), new(), new());
        // The port box accepts 1 to 65535, the valid TCP port range, and defaults to 22, the
        // standard SSH port.
        port = new() { Minimum = 1, Maximum = 65535, Value = 22 };
        (purgeModuleData, confirmRestore, restoreModules) = (new(), new(), new());
        (selectionHint, removalDataHint, targetNote, installedProduct, productSelectionNote) =
            (Wrapped(), Wrapped(), Wrapped(), Wrapped(), Wrapped());
        (releaseHint, releaseHintSummary, productSelectionSummary, compositeState, connectionStatus) =
            (Wrapped(), Wrapped(), Wrapped(), Wrapped(), Wrapped());
        (setupValidationSummary, setupHelp, setupStatus, setupError) = (Wrapped(), Wrapped(), Wrapped(), Wrapped());
        (status, restoreImpact, resourceSummary, planSummary, operationSummary, operationRelations, rollbackNote) =
            (Wrapped(), Wrapped(), Wrapped(), Wrapped(), Wrapped(), Wrapped(), Wrapped());
        (deploymentTarget, backupTargetLabel, diagnosticTargetLabel, operationTargetLabel, operationNext) =
            (Wrapped(), Wrapped(), Wrapped(), Wrapped(), Wrapped());
        (backupTechnical, backupIntro, backupFullHint, backupCoverage) = (Wrapped(), Wrapped(), Wrapped(), Wrapped());
        (operationFacts, readbackFacts, taskNotice, taskError, taskConnectHint) =
            (Wrapped(), Wrapped(), Wrapped(), Wrapped(), Wrapped());
        (taskFailureHelp, taskFailureWhere, taskFailureSupport, reconnectLine, reconnectCode) =
            (Wrapped(), Wrapped(), Wrapped(), Wrapped(), Wrapped());
        (localRuntimeOptions, targetResult, workloadPage, settingsPage, detectionFacts, restoreFacts) =
            (Panel(0), Panel(0), Panel(0), Panel(0), Panel(0), Panel(0));
        (targetPassphraseFields, compositeFacts, setupFields, sshFields, passwordFields, keyFields) =
            (Panel(0), Panel(0), Panel(0), Panel(0), Panel(0), Panel(0));
        (diagnosticsCards, restoreSelectionPanel, existingFacts, backupFacts, operationStages) =
            (Panel(0), Panel(0), Panel(0), Panel(0), Panel(0));
        (resultRows, recoveryChoices, operationStepDetails, taskFailure, reconnectBlock) =
            (Panel(0), Panel(0), Panel(0), Panel(0), Panel(0));
        // Status parts start with empty text. The task failure line already uses the Failure kind,
        // while the others start Idle.
        existingLine = InstallerParts.StatusLine(StatusKind.Idle, "");
        taskFailureLine = InstallerParts.StatusLine(StatusKind.Failure, "");
        backupListLine = InstallerParts.StatePanel(StatusKind.Idle, "");
        taskHeader = InstallerParts.StateHeader(StatusKind.Idle, "");
        // The feedback bar can be closed by the user; runtimeBackups.ReportCleared also closes it
        // from code.
        feedback = new() { IsClosable = true };
        apply = new();
        requestProgress = new(text);
        progress = new(text);
        (targetLayout, deploymentLayout, operationLayout) = (new(), new(), new());
        // The runtime backup page shares this workspace's window, coordinator and text lookup.
        runtimeBackups = new(window, coordinator, text);
        // The page's refusals and lost polls reach the workspace's feedback bar, its card the environment's name.
        runtimeBackups.Report = report =>
        {
            // A retrying report always shows as a Warning. Otherwise the severity comes from the
            // coordinator failure code. The error detail is cleared so an older detail never
            // appears beside the new code.
            var (titleKey, hintKey, code, retrying) = report;
            lastErrorCode = code; lastErrorDetail = "";
            ShowFeedbackKeys(titleKey, hintKey, retrying ? InfoBarSeverity.Warning : Severity(CoordinatorFailurePresentation.Severity(code)));
        };
        runtimeBackups.ReportCleared = () => feedback.IsOpen = false;
        // Falls back to the localized default local name when EnvironmentName is null.
        runtimeBackups.DisplayName = () => EnvironmentName ?? text("installerHomeDefaultLocalName");
        // The back callback uses ?.Invoke, so nothing happens if BackRequested has no subscriber;
        // Completed is re-raised unchanged as RuntimeUninstalled.
        runtimeUninstall = new(coordinator, text, () => BackRequested?.Invoke());
        runtimeUninstall.Completed += (target, environmentId, record) => RuntimeUninstalled?.Invoke(target, environmentId, record);
        // The ownership view gets the same back callback as the uninstall view.
        ownership = new(coordinator, text, () => BackRequested?.Invoke());
        // A confirmed claim is an ownership answer for the catalog, and then the claim is done.
        ownership.Claimed += result => { InspectionChanged?.Invoke(result.GetProperty("target"), result, (null, "")); BackRequested?.Invoke(); };

        // Each page is keyed by its label key. The backup, diagnostics, connection and runtime
        // backup pages go through Utility, while the uninstall and claim views are added as they
        // are.
        AddPage("installerTargets", BuildTargetEditor(), Symbol.Globe);
        AddPage("installerResources", BuildBackendEditor(), Symbol.Library);
        AddPage("installerOperations", BuildOperationEditor(), Symbol.List);
        AddPage("installerBackups", Utility("installerBackups", BuildBackups()), Symbol.Save);
        AddPage("installerDiagnostics", Utility("installerDiagnostics", BuildDiagnostics()), Symbol.Repair);
        AddPage("installerWorkflowConnectTitle", Utility("installerWorkflowConnectTitle", BuildConnection()), Symbol.Link);
        AddPage("installerRuntimeBackups", Utility("installerRuntimeBackups", runtimeBackups.Page), Symbol.SaveLocal);
        AddPage("installerRuntimeUninstall", runtimeUninstall.View, Symbol.Delete);
        AddPage("installerClaimTitle", ownership.View, Symbol.Permissions);
        // The navigation host is the only child this constructor adds to workspaceRoot, after
        // every page has been registered.
        workspaceRoot.Children.Add(navigation);

        // Task polling backs off through the tracker and stops on its own decisions.
        timer = window.DispatcherQueue.CreateTimer();
        // Polling starts at the base interval.
        timer.Interval = TaskPollPolicy.BaseInterval;
        timer.Tick += async (_, _) =>
        {
            // Skips the tick while a previous poll is still awaiting, a command runs, or the
            // workspace is closed. Because the handler is async, without pollActive a slow
            // RefreshOperation could overlap the next tick.
            if (pollActive || commandActive || closed) return;
            pollActive = true;
            // PollSucceeded runs only after RefreshOperation returns. A CoordinatorException
            // passes its code to PollFailed, while other exceptions are not caught here. The
            // finally block clears pollActive in every case, so a failed poll never blocks later
            // ticks.
            try { await RefreshOperation(); PollSucceeded(); }
            catch (CoordinatorException error) { PollFailed(error.Code); }
            finally { pollActive = false; }
        };
        // Coordinator events reach OnEvent from this point on.
        coordinator.EventReceived += OnEvent;
        // Keeping the delegate in a field gives a reference that can later be removed from the
        // static InstallerLayout.TierChanged event. A static event keeps its subscribers reachable
        // until they are removed.
        tierChanged = RenderDeploymentEditor;
        InstallerLayout.TierChanged += tierChanged;
        // The service monitor is set up last, after the pages and the poll timer exist.
        InitializeServiceMonitor();
    }
}
