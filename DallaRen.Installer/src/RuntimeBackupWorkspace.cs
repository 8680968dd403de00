/*
 * Provides a WinUI page where an operator creates a runtime backup, rebuilds the runtime from a
 * chosen backup folder, and follows the resulting worker job, all through calls to a coordinator
 * client. The constructor builds four card sections and three tab buttons; Discover runs Refresh,
 * which asks the coordinator for the environment id, known jobs and backups and fills the two
 * combo boxes. Starting a backup or recovery hands the returned job record to SelectJob, after
 * which a dispatcher timer polls that job until its record is settled. User commands go through
 * Run, which lets only one proceed at a time via the busy flag and sends failures to the Report
 * callback, while RenderControls recomputes visibility, enabled state and the footer line from the
 * shared fields after each change. Revision counters on the inputs and on the view state let late
 * asynchronous replies be dropped instead of overwriting newer choices.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DallaRen.Installer;

// Backup creation and recovery.
internal sealed class RuntimeBackupWorkspace : IDisposable
{
    /// <summary>
    /// Supplies the native handle for folder pickers and the dispatcher queue that creates the poll
    /// timer.
    /// </summary>
    private readonly Window window;
    private readonly ICoordinatorClient coordinator;
    /// <summary>
    /// Localization lookup from a resource key to display text; every label, note and status line
    /// is produced through it so RefreshLabels can re-apply them.
    /// </summary>
    private readonly Func<string, string> text;
    /// <summary>
    /// Running-AI count read after each Refresh; null until the first inspection, and
    /// RenderControls classifies it into the notice above the cards.
    /// </summary>
    private int? aiRuns;
    /// <summary>
    /// Panel of the card most recently opened by BeginSection; construction helpers append to it,
    /// so controls appear in the order they are created.
    /// </summary>
    private StackPanel section = null!;

    /// <summary>
    /// Empty while the notice is collapsed, so a caller sees text only when the page is showing it.
    /// </summary>
    internal string PreviewAiNotice => aiNotice.Visibility == Visibility.Visible ? aiNotice.TextBlock.Text : "";

    /// <summary>
    /// These six buttons are handed to the host rather than placed in the cards; their visibility
    /// and enabled state are set by RenderSections and RenderControls.
    /// </summary>
    public IReadOnlyList<Button> Commands => [backup, rebuild, resume, discard, rollback, showFolder];

    /// <summary>
    /// Raised at the end of every RenderSections pass so the host can re-read the Commands after
    /// their visibility changes.
    /// </summary>
    public Action? CommandsChanged { get; set; }
    private readonly InstallerParts.StatusLinePart aiNotice = new();
    public TextBlock FooterStatus => feedback;
    private readonly StackPanel page = new() { Spacing = 16 };
    public StackPanel Tabs { get; } = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 16
    };
    public Func<string> DisplayName { get; set; } = () => "";
    /// <summary>
    /// Slots are filled positionally by Fail, Run and PollFailed; the final flag is true only for
    /// the retrying report from PollFailed.
    /// </summary>
    public Action<(string StatusKey, string Title, string Retry, bool Retrying)>? Report { get; set; }
    /// <summary>
    /// Falls back to the page itself before the first BeginSection has run.
    /// </summary>
    private StackPanel CurrentSection => section ?? page;

    public FrameworkElement Page => page;

    public string? CloseNoticeKey
    {
        // Decides which warning, if any, to show on close: an unsettled job gives the waiting key
        // for needs-recovery or needs-activation and the task key otherwise; with no unsettled
        // job, only a running command gives a key, and null means close needs no notice.
        get
        {
            if (state.Record is JsonElement running)
            {
                if (RuntimeBackupPresentation.Settled(running)) return busy ? "installerWorkflowClosePreparing" : null;
                string running_state = Value(running, "state");
                return running_state == "needs-recovery" || running_state == "needs-activation"
                    ? "installerWorkflowCloseRuntimeWaiting"
                    : "installerWorkflowCloseRuntimeTask";
            }
            return busy ? "installerWorkflowClosePreparing" : null;
        }
    }

    /// <summary>
    /// Counts folder opens only when the preview machine was chosen in the constructor; otherwise
    /// it reports zero.
    /// </summary>
    internal int PreviewFolderOpens => (machine as PreviewDiagnosticsMachine)?.Calls ?? 0;

    internal string SelectedSection => selectedSection;
    internal IReadOnlyList<(Button Button, string Key)> TabButtons => tabs;
    internal string JobText => jobLine.TextBlock.Text;
    internal string SavedLocation => savedLocation;
    /// <summary>
    /// Items whose content is not a string are reported as empty text.
    /// </summary>
    internal IEnumerable<string> JobItems => jobs.Items.OfType<ComboBoxItem>().Select(item => item.Content as string ?? "");
    internal IEnumerable<string> BackupItems => knownBackups.Items.OfType<ComboBoxItem>().Select(item => item.Content as string ?? "");
    internal IEnumerable<string> SourceFactTexts
        => sourceFacts.Children.OfType<InstallerParts.FactRowPart>().Select(row => row.Label.Text + " " + row.Value.Text);
    internal string Environment => ownerName.Text;
    internal Button FooterFolder => showFolder;
    internal Task PreviewShowFolder()
    {
        // ShowFolder finishes synchronously, so a completed task is returned directly.
        ShowFolder();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Raised from the timer when a poll succeeds after a retrying report, so the host can withdraw
    /// that report.
    /// </summary>
    public Action? ReportCleared { get; set; }
    /// <summary>
    /// Card for each section key; RenderSections shows or collapses the cards through this map.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> sections = [];
    private readonly List<(Button Button, string Key)> tabs = [];
    /// <summary>
    /// Starts on the Create tab, but RenderSections forces the Jobs tab whenever no environment is
    /// owned.
    /// </summary>
    private string selectedSection = "installerRuntimeCreate";
    /// <summary>
    /// Controls and their keys, re-labelled by RefreshLabels; Label and Command register here.
    /// </summary>
    private readonly List<(ContentControl Control, string Key)> labels = [];
    /// <summary>
    /// Inputs whose headers and automation names RefreshLabels resets after a language change.
    /// </summary>
    private readonly List<(FrameworkElement Input, string Key)> fields = [];
    private readonly TextBox destination = new();
    private readonly TextBox source = new();
    private readonly TextBlock ownerName = InstallerTheme.Item("");
    private readonly TextBlock ownerNote = InstallerTheme.Text("", secondary: true);
    private readonly TextBlock feedback = Wrapped();
    private readonly StackPanel sourceFacts = new() { Spacing = 4 };
    /// <summary>
    /// Receives the saved-location and retained-copy rows that RenderJob rebuilds on each render.
    /// </summary>
    private readonly StackPanel jobFacts = new() { Spacing = 4 };
    // Each summary owns one row so the page reflows visibly with the window
    // width instead of clipping a single wide status line.
    private readonly InstallerParts.StatusLinePart sourceLine = new();
    private readonly InstallerParts.StatusLinePart jobLine = new();
    private readonly InstallerComboBox jobs = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly InstallerComboBox knownBackups = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly CheckBox confirmRebuild = new();
    private readonly CheckBox confirmRollback = new();
    /// <summary>
    /// Holds the formatted record of the last inspected archive or rendered job, shown inside the
    /// technical details expander.
    /// </summary>
    private readonly TextBox details = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 160, MaxHeight = 350 };
    /// <summary>
    /// Holds the selected operation id, its last accepted record and a revision; callers capture
    /// the revision before a coordinator call and pass it to Accept, treating false as a reply to
    /// drop.
    /// </summary>
    private readonly RuntimeBackupViewState state = new();
    private readonly InstallerLabels registry;
    private readonly ProgressDisplay progress;
    /// <summary>
    /// Set once ReadProgress is reported as an unknown method, so later polls stop asking;
    /// SelectJob clears it for the next job.
    /// </summary>
    private bool progressUnsupported;
    private readonly DispatcherQueueTimer timer;
    private Button backup = null!;
    private Button rebuild = null!;
    private Button resume = null!;
    private Button rollback = null!;
    private Button discard = null!;
    private Button showFolder = null!;
    private Button refresh = null!;
    private Expander detailExpander = null!;
    /// <summary>
    /// Clone of the last DiscoverRuntimeBackups reply, used for capability checks and for its
    /// activeOperationId.
    /// </summary>
    private JsonElement? discovery;
    /// <summary>
    /// Last InspectRuntimeBackup reply for the source folder; the source-text callback clears it so
    /// a changed path always needs a fresh inspection.
    /// </summary>
    private JsonElement? verifiedBackup;
    /// <summary>
    /// Bumped on every edit of the source or destination box; asynchronous inspection and recovery
    /// compare it after their awaits and give up if it moved.
    /// </summary>
    private int inputsRevision;
    private string verifiedDirectory = "";
    /// <summary>
    /// Archive fingerprint from the inspection the user confirmed; StartRecovery re-inspects and
    /// requires the same value before starting.
    /// </summary>
    private string verifiedFingerprint = "";
    /// <summary>
    /// True while Run is executing a command; Run ignores further commands until it clears.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Empty when discovery named no environment, which hides the Create and Rebuild tabs and
    /// disables both start commands.
    /// </summary>
    private string environmentId = "";
    /// <summary>
    /// Keeps timer ticks from overlapping when a poll takes longer than the interval.
    /// </summary>
    private bool polling;
    /// <summary>
    /// Set by Dispose; async methods check it after each await and stop rendering.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// True after a poll failure that the policy chose to retry; it switches the footer to the
    /// retrying message until a poll succeeds.
    /// </summary>
    private bool retrying;
    /// <summary>
    /// Operation id joined with the retained directory; when this pair changes, RenderJob unchecks
    /// the rollback confirmation so it never carries over to a different retained copy.
    /// </summary>
    private string rollbackIdentity = "";
    /// <summary>
    /// Folder holding the selected job's result, or empty; it gates the Show-in-folder button.
    /// </summary>
    private string savedLocation = "";
    // Poll failures are counted in bounded categories; see TaskPollPolicy. A
    // long run must not stop forever on two dropped calls in a row.
    private readonly TaskPollPolicy.Tracker pollTracker = new();
    /// <summary>
    /// Latest ChooseJob or ChooseBackup task started by a selection change, kept so preview helpers
    /// can await it.
    /// </summary>
    private Task choosing = Task.CompletedTask;
    private readonly DiagnosticsMachine machine;
    public RuntimeBackupWorkspace(Window window, ICoordinatorClient coordinator, Func<string, string> text)
    {
        this.window = window;
        this.coordinator = coordinator;
        this.text = text;
        registry = new InstallerLabels(text);
        progress = new ProgressDisplay(text, false);
        // The preview coordinator gets the preview machine whose Calls count PreviewFolderOpens
        // reads.
        machine = coordinator is PreviewCoordinatorClient ? new PreviewDiagnosticsMachine() : new DiagnosticsMachine();
        // Cards are built in display order because each helper appends to the card opened most
        // recently.
        BeginSection("installerEnvironment");
        CurrentSection.Children.Add(ownerName);
        CurrentSection.Children.Add(ownerNote);
        refresh = Command("installerRuntimeRefresh", Refresh);
        CurrentSection.Children.Add(refresh);

        // Added straight to the page, outside every card and the sections map, so tab switching
        // never hides it; RenderControls alone sets its visibility.
        page.Children.Add(aiNotice);

        BeginSection("installerRuntimeCreate");
        Note("installerRuntimeIntroduction");
        FieldWithAction("installerRuntimeDestination", destination, Command("installerRuntimeChooseDestination", PickDestination));
        // Created but not added to the card; it reaches the screen through Commands.
        backup = Command("installerRuntimeCreate", StartBackup);

        BeginSection("installerRuntimeRebuild");
        Note("installerRuntimeRebuildImpact");
        Field("installerBackup", knownBackups);
        FieldWithAction("installerRuntimeSource", source, Command("installerRuntimeChooseSource", PickSource));
        CurrentSection.Children.Add(Command("installerRuntimeInspectSource", InspectSource));
        CurrentSection.Children.Add(sourceLine);
        CurrentSection.Children.Add(sourceFacts);
        Label(confirmRebuild, "installerRuntimeConfirmRebuild");
        CurrentSection.Children.Add(confirmRebuild);
        rebuild = Command("installerRuntimeRebuild", StartRecovery);

        BeginSection("installerRuntimeJobs");
        Field("installerRuntimeJobs", jobs);
        CurrentSection.Children.Add(Command("installerRefreshOperation", Poll));
        CurrentSection.Children.Add(jobLine);
        CurrentSection.Children.Add(jobFacts);
        CurrentSection.Children.Add(progress);
        resume = Command("installerRuntimeResume", () => Resume(false));
        discard = Command("installerRuntimeDiscard", Discard);
        // Built without Command, so showing the folder does not pass through Run and is not
        // blocked while another command is busy; it is still registered for re-labelling.
        showFolder = InstallerTheme.Button(text("installerDiagnosticsShowInFolder"), () => ShowFolder());
        labels.Add((showFolder, "installerDiagnosticsShowInFolder"));
        Label(confirmRollback, "installerRuntimeConfirmRollback");
        CurrentSection.Children.Add(confirmRollback);
        rollback = Command("installerRuntimeUseRollback", () => Resume(true));
        Note("installerRuntimeWorkerLifetime");
        detailExpander = new Expander
        {
            Header = text("installerTaskTechnicalDetails"),
            Content = details,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        CurrentSection.Children.Add(detailExpander);

        // Any edit of the source path, even back to the same text, drops the verified archive, its
        // facts and the confirmation, so recovery always needs a fresh inspection; the revision
        // bump also makes an in-flight inspection or recovery discard its reply.
        source.RegisterPropertyChangedCallback(TextBox.TextProperty, (_, _) =>
        {
            inputsRevision++;
            verifiedBackup = null;
            verifiedDirectory = "";
            verifiedFingerprint = "";
            sourceLine.Visibility = Visibility.Collapsed;
            sourceFacts.Children.Clear();
            confirmRebuild.IsChecked = false;
            RenderControls();
        });
        // Bumping the revision here also voids an inspection or recovery still in flight, since
        // both compare the shared counter.
        destination.RegisterPropertyChangedCallback(TextBox.TextProperty, (_, _) =>
        {
            inputsRevision++;
            RenderControls();
        });
        confirmRebuild.Checked += (_, _) => RenderControls();
        confirmRebuild.Unchecked += (_, _) => RenderControls();
        confirmRollback.Checked += (_, _) => RenderControls();
        confirmRollback.Unchecked += (_, _) => RenderControls();
        // Selection changes start async work without awaiting it; the task is kept in choosing.
        jobs.SelectionChanged += (_, _) => choosing = ChooseJob();
        knownBackups.SelectionChanged += (_, _) => choosing = ChooseBackup();
        timer = window.DispatcherQueue.CreateTimer();
        // Initial cadence; SelectJob and a successful retry later set it to the policy's base
        // interval.
        timer.Interval = TimeSpan.FromSeconds(2);
        timer.Tick += async (_, _) =>
        {
            // Skips a tick while the previous poll is still running or no job is selected; ticks
            // call Poll directly rather than through Run, so busy commands do not block polling
            // and the footer is not replaced.
            if (polling || state.OperationId.Length == 0) return;
            polling = true;
            try
            {
                await Poll();
                // A success after earlier failures resets the failure tracker and cadence and
                // withdraws the retrying report.
                if (pollTracker.Failures != 0)
                {
                    pollTracker.Reset();
                    timer.Interval = TaskPollPolicy.BaseInterval;
                    if (retrying)
                    {
                        retrying = false;
                        ReportCleared?.Invoke();
                        RenderControls();
                    }
                }
            }
            catch (CoordinatorException exception)
            {
                // A coordinator refusal carries its error code into the failure policy.
                PollFailed(exception.Code, "installerCoordinatorRefused");
            }
            catch
            {
                // Any other exception is treated as a lost connection with no code.
                PollFailed("", "installerCoordinatorDisconnected");
            }
            finally { polling = false; }
        };
        // Only three sections get tabs; the environment card stays visible regardless of the
        // selected tab.
        string[] sectionKeys = ["installerRuntimeCreate", "installerRuntimeRebuild", "installerRuntimeJobs"];
        foreach (string key in sectionKeys)
        {
            Button tab = InstallerLayout.Tab(text(key), () =>
            {
                selectedSection = key;
                RenderControls();
            });
            tabs.Add((tab, key));
            Tabs.Children.Add(tab);
        }
        // Applies initial visibility before RefreshLabels sets texts and renders again.
        RenderSections();
        RefreshLabels();
    }

    private static TextBlock Wrapped(double size = 14) => InstallerLabels.Wrapped(size);
    private async Task ChooseJob()
    {
        // Ignores selections without a job record, such as a cleared list.
        if (jobs.SelectedItem is not ComboBoxItem { Tag: JsonElement record }) return;
        // Re-selecting the job already being followed keeps its id and revision; any other job
        // goes through SelectJob, which starts a new selection.
        if (Value(record, "operationId") == state.OperationId)
        {
            // Choosing the accepted job cannot wait behind the 2-second poll
            // timer; a fresh status is requested immediately instead.
            state.Accept(record, state.Revision);
            RenderJob();
        }
        else SelectJob(record);
        // Run skips this poll if another command already holds busy.
        await Run(Poll);
    }
    private async Task ChooseBackup()
    {
        if (knownBackups.SelectedItem is not ComboBoxItem { Tag: JsonElement backup }) return;
        // Setting the text fires the source callback, which clears any earlier verification before
        // this backup is judged.
        source.Text = Value(backup, "directory");
        confirmRebuild.IsChecked = false;
        // A backup that fails the local environment check is rejected without calling the
        // coordinator, with its errorCode appended to the error line.
        if (!RuntimeBackupPresentation.VerifiedSource(backup, environmentId))
        {
            verifiedBackup = null;
            sourceFacts.Children.Clear();
            sourceLine.Set(StatusKind.Error, ErrorCodeLine.Append(text("installerRuntimeBackupInvalid"), Value(backup, "errorCode"), text), null);
            sourceLine.Visibility = Visibility.Visible;
            RenderControls();
            return;
        }
        // Only a backup that passes the local check is sent for a full inspection.
        await Run(InspectSource);
    }
    internal async Task PreviewSection(string key)
    {
        selectedSection = key;
        RenderControls();
        // Each branch fills only an empty input or list selection, then waits for the resulting
        // choose task so the section is fully rendered on return.
        if (key == "installerRuntimeCreate" && destination.Text.Length == 0) destination.Text = @"D:\DallaRenBackups\DallaRenRuntime-20260917-100000";
        else if (key == "installerRuntimeRebuild" && knownBackups.Items.Count > 0 && knownBackups.SelectedIndex < 0)
        {
            knownBackups.SelectedIndex = 0;
            await choosing;
        }
        else if (key == "installerRuntimeJobs" && jobs.Items.Count > 0 && jobs.SelectedIndex < 0)
        {
            jobs.SelectedIndex = 0;
            await choosing;
        }
    }

    internal Task PreviewChooseJob(int index)
    {
        jobs.SelectedIndex = index;
        return choosing;
    }

    // Every category is its own elevated, bordered card with a generous gap,
    // instead of one flat list of bare labels: the eye sees four discrete
    // sections, so Create and Rebuild cannot read as one combined operation.
    private void BeginSection(string key)
    {
        section = new StackPanel { Spacing = 12 };
        FrameworkElement card = InstallerTheme.Card(section);
        // Registers the card by key so RenderSections can toggle it; the page keeps every card in
        // construction order.
        sections[key] = card;
        page.Children.Add(card);
    }
    private void RenderSections()
    {
        // Jobs tab shows when an environment is owned or any job exists; the other tabs need an
        // environment. Example: no environment but one job listed leaves only the Jobs tab
        // visible.
        bool owned = environmentId.Length > 0;
        bool jobsPresent = jobs.Items.Count > 0;
        foreach (var (button, key) in tabs)
        {
            button.Visibility = key == "installerRuntimeJobs" ? owned || jobsPresent ? Visibility.Visible : Visibility.Collapsed
                : owned ? Visibility.Visible : Visibility.Collapsed;
            button.Content = text(key);
            InstallerLayout.SelectTab(button, key == selectedSection);
        }
        // Without an environment the Create or Rebuild selection is replaced by Jobs, whose card
        // stays visible even when its tab is hidden.
        if (!owned && selectedSection != "installerRuntimeJobs") selectedSection = "installerRuntimeJobs";
        foreach (var (key, element) in sections)
            element.Visibility = key == "installerEnvironment" || (key == selectedSection && (key == "installerRuntimeJobs" || owned)) ? Visibility.Visible : Visibility.Collapsed;
        // Tab highlight is applied again because the first loop used the selection before it could
        // be forced to Jobs.
        foreach (var (button, key) in tabs) InstallerLayout.SelectTab(button, key == selectedSection);
        backup.Visibility = selectedSection == "installerRuntimeCreate" && owned ? Visibility.Visible : Visibility.Collapsed;
        rebuild.Visibility = selectedSection == "installerRuntimeRebuild" && owned ? Visibility.Visible : Visibility.Collapsed;
        // Job commands appear only on the Jobs tab and only when the followed record allows that
        // action.
        resume.Visibility = selectedSection == "installerRuntimeJobs" && state.Record is JsonElement resumable
            && RuntimeBackupPresentation.CanResume(resumable) ? Visibility.Visible : Visibility.Collapsed;
        discard.Visibility = selectedSection == "installerRuntimeJobs" && state.Record is JsonElement discardable
            && RuntimeBackupPresentation.CanDiscard(discardable) ? Visibility.Visible : Visibility.Collapsed;
        rollback.Visibility = selectedSection == "installerRuntimeJobs" && state.Record is JsonElement rollbackable
            && RuntimeBackupPresentation.CanUseRollback(rollbackable) ? Visibility.Visible : Visibility.Collapsed;
        showFolder.Visibility = selectedSection == "installerRuntimeJobs" && savedLocation.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        // The rollback checkbox follows the rollback button, so it is never shown without the
        // action it confirms.
        confirmRollback.Visibility = rollback.Visibility;
        jobs.Visibility = jobs.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        detailExpander.Visibility = state.Record is null ? Visibility.Collapsed : Visibility.Visible;
        // Create, rebuild and resume are styled as primary actions; the rest are secondary.
        InstallerTheme.Emphasis(backup, true);
        InstallerTheme.Emphasis(rebuild, true);
        InstallerTheme.Emphasis(resume, true);
        InstallerTheme.Emphasis(discard, false);
        InstallerTheme.Emphasis(rollback, false);
        InstallerTheme.Emphasis(showFolder, false);
        // Raised last so the host reads the final visibility of every command.
        CommandsChanged?.Invoke();
    }

    private void Note(string key)
    {
        TextBlock block = InstallerTheme.Text(text(key), secondary: true);
        block.TextWrapping = TextWrapping.Wrap;
        // Registered so RefreshLabels can re-translate the note.
        registry.Texts.Add((block, key));
        CurrentSection.Children.Add(block);
    }
    private FrameworkElement Field(string key, FrameworkElement input)
    {
        // Recorded so RefreshLabels can reset the input's header and automation name.
        fields.Add((input, key));
        var field = InstallerParts.Field(text(key), input);
        CurrentSection.Children.Add(field);
        return field;
    }
    private void FieldWithAction(string key, FrameworkElement input, Button action)
    {
        fields.Add((input, key));
        CurrentSection.Children.Add(InstallerParts.FieldRow(InstallerParts.Field(text(key), input), action));
    }
    private void Label(ContentControl control, string key)
    {
        labels.Add((control, key));
        SetLabel(control, key);
    }
    private void SetLabel(ContentControl control, string key)
    {
        // Checkbox labels become wrapping text blocks so long confirmation sentences wrap; other
        // controls take a plain string. The automation name is set in both cases.
        control.Content = control is CheckBox
            ? new TextBlock { Text = text(key), TextWrapping = TextWrapping.Wrap }
            : text(key);
        AutomationProperties.SetName(control, text(key));
    }
    private Button Command(string key, Func<Task> action)
    {
        // The click discards the task from Run, which handles exceptions from the action itself
        // and reports them.
        var button = InstallerTheme.Button(text(key), () => _ = Run(action));
        button.HorizontalAlignment = HorizontalAlignment.Left;
        labels.Add((button, key));
        AutomationProperties.SetName(button, text(key));
        return button;
    }
    private static string Value(JsonElement value, string key) => MaintenancePresentation.Text(value, key);
    /// <summary>
    /// Re-applies localized text to every registered control, then re-renders environment, source
    /// and job content because those lines are built from translated strings.
    /// </summary>
    public void RefreshLabels()
    {
        foreach (var (input, key) in fields)
        {
            switch (input)
            {
                case TextBox t: t.Header = text(key); break;
                case ComboBox c: c.Header = text(key); break;
            }
            AutomationProperties.SetName(input, text(key));
        }
        foreach (var (control, key) in labels)
            SetLabel(control, key);
        foreach (var (block, key) in registry.Texts) block.Text = text(key);
        detailExpander.Header = text("installerTaskTechnicalDetails");
        RenderSections();
        // Skipped until a discovery reply exists, so a language change before the first refresh
        // leaves the environment lines empty.
        if (discovery is JsonElement result) RenderEnvironment();
        if (verifiedBackup is JsonElement backup) RenderSource(backup);
        RenderJob();
        RenderControls();
    }
    public Task Discover() => Run(Refresh);
    private async Task Run(Func<Task> action)
    {
        // A command started while another runs returns at once without doing anything, for example
        // a second click during a refresh.
        if (busy) return;
        busy = true;
        RenderControls();
        feedback.Text = text("installerCoordinatorWorking");
        try { await action(); }
        catch (CoordinatorException exception) { Fail(exception.Code); }
        catch { Report?.Invoke(("installerCoordinatorDisconnected", "installerWorkflowRetryHint", "", false)); }
        finally { busy = false; RenderControls(); }
    }
    private void Fail(string code)
    {
        (string statusKey, string retry) = RuntimeBackupPresentation.FailureKeys(code);
        Report?.Invoke((statusKey, retry, code, false));
    }
    private async Task<string?> PickFolder()
    {
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        // Returns null when the user cancels the picker.
        return (await picker.PickSingleFolderAsync())?.Path;
    }
    private async Task PickDestination()
    {
        string? folder = await PickFolder();
        if (folder is not null)
            destination.Text = Path.Combine(folder, "DallaRenRuntime-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
    }
    private async Task PickSource()
    {
        string? folder = await PickFolder();
        if (folder is not null)
        {
            source.Text = folder;
            // Called directly because PickSource already runs under Run, where a nested Run would
            // return at once while busy is set.
            await InspectSource();
        }
    }
    private async Task Refresh()
    {
        JsonElement result = await coordinator.CallAsync("DiscoverRuntimeBackups", new { });
        if (disposed) return;
        // Cloned so the stored reply stays usable after this call returns.
        discovery = result.Clone();
        RenderDiscovery(result);
        // Fetched after the lists are rendered; Run's final RenderControls then shows the AI
        // notice.
        aiRuns = await AiRunsNotice.InspectRuntimeAsync(coordinator, result);
    }
    private void RenderDiscovery(JsonElement result)
    {
        // Empty when discovery names no environment, which hides Create and Rebuild.
        environmentId = Value(result, "environmentId");
        // A reconnected result must not be interpreted against a preceding
        // Environment's verified archive or stale confirmation checkbox.
        confirmRebuild.IsChecked = false;
        RenderEnvironment();
        jobs.Items.Clear();
        if (result.TryGetProperty("jobs", out JsonElement operations) && operations.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement record in operations.EnumerateArray())
            {
                var item = new ComboBoxItem { Tag = record.Clone(), Content = RuntimeBackupPresentation.JobLabel(record, text) };
                ToolTipService.SetToolTip(item, Value(record, "operationId"));
                jobs.Items.Add(item);
                // An in-memory selection is authoritative for this form
                // instance; the server state is the initial and reconnect
                // case.
                if (Value(record, "operationId") == state.OperationId
                    || (state.OperationId.Length == 0 && Value(record, "operationId") == Value(result, "activeOperationId")))
                    jobs.SelectedItem = item;
            }
        }
        // Invalid backups stay in the list with a suffix so the user sees why they cannot be used.
        knownBackups.Items.Clear();
        if (result.TryGetProperty("backups", out JsonElement backups) && backups.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement backup in backups.EnumerateArray())
            {
                var item = new ComboBoxItem
                {
                    Tag = backup.Clone(),
                    Content = RuntimeBackupPresentation.BackupLabel(backup)
                        + (RuntimeBackupPresentation.VerifiedSource(backup, environmentId) ? "" : " · " + text("installerRuntimeBackupInvalid"))
                };
                ToolTipService.SetToolTip(item, Value(backup, "backupId"));
                knownBackups.Items.Add(item);
            }
        }
        RenderControls();
    }
    private void RenderEnvironment()
    {
        string display = DisplayName();
        // Empty id shows only the unavailable note; otherwise the host's display name, or the
        // unnamed fallback when that is empty.
        ownerName.Text = environmentId.Length == 0 ? "" : display.Length > 0 ? display : text("installerPurgeUnnamedEnvironment");
        ownerName.Visibility = environmentId.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ownerNote.Text = environmentId.Length == 0 ? text("installerRuntimeUnavailable") : "";
        ownerNote.Visibility = environmentId.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private async Task InspectSource()
    {
        string directory = source.Text.Trim();
        // Blank input is ignored without clearing the previous result.
        if (directory.Length == 0) return;
        int revision = inputsRevision;
        JsonElement result = await coordinator.CallAsync("InspectRuntimeBackup", new { directory });
        // Drops the reply if the page was disposed, any input changed, or the trimmed path differs
        // from what was sent.
        if (disposed || revision != inputsRevision || directory != source.Text.Trim()) return;
        verifiedBackup = result.Clone();
        verifiedDirectory = directory;
        verifiedFingerprint = RuntimeBackupPresentation.Fingerprint(result);
        // The confirmation belongs to one inspection, so a new result always needs the box ticked
        // again.
        confirmRebuild.IsChecked = false;
        RenderSource(result);
        RenderControls();
    }
    private void RenderSource(JsonElement result)
    {
        sourceFacts.Children.Clear();
        sourceFacts.Children.Add(InstallerParts.FactRow(text("installerBackupTime"), RuntimeBackupPresentation.LocalTime(Value(result, "createdAt"))));
        // The size row is added only when the archive byte count can be read.
        if (RuntimeBackupPresentation.ArchiveBytes(result) is long size)
            sourceFacts.Children.Add(InstallerParts.FactRow(text("installerRuntimeBackupSize"), ByteSize.Format(size)));
        details.Text = OperationPresentation.Format(result);
        bool matches = RuntimeBackupPresentation.VerifiedSource(result, environmentId);
        sourceLine.Visibility = matches ? Visibility.Collapsed : Visibility.Visible;
        // Only a locally rejected archive needs a line: a match is already in
        // the Backup facts above, where repeating it would say it twice.
        if (!matches) sourceLine.Set(StatusKind.Error, text("installerRuntimeOwnerMismatch"), null);
    }
    private async Task StartBackup()
    {
        // Silently does nothing without an environment or destination; the button is disabled then
        // anyway.
        if (environmentId.Length == 0 || destination.Text.Trim().Length == 0) return;
        JsonElement created = await coordinator.CallAsync("StartRuntimeBackup", new
        {
            environmentId,
            destinationDirectory = destination.Text.Trim()
        });
        if (disposed) return;
        SelectJob(created);
    }
    private async Task StartRecovery()
    {
        // Re-checks the confirmation because the command may arrive after state changed.
        if (!RecoveryConfirmed()) return;
        string directory = verifiedDirectory;
        string fingerprint = verifiedFingerprint;
        int revision = inputsRevision;
        // The archive is inspected again just before starting. Example: the user confirmed archive
        // A, then the folder's contents were replaced by B; the fingerprints differ, the box is
        // unchecked and Run reports the selection-changed code.
        JsonElement current = await coordinator.CallAsync("InspectRuntimeBackup", new { directory });
        if (revision != inputsRevision || !RecoveryConfirmed() || RuntimeBackupPresentation.Fingerprint(current) != fingerprint)
        {
            // A checkbox belongs to one archive fingerprint, not to the folder
            // name or directory occupying that path.
            confirmRebuild.IsChecked = false;
            throw new CoordinatorException("RUNTIME_BACKUP_SELECTION_CHANGED");
        }
        // Replacement is requested only after the revision, confirmation and fingerprint checks
        // all passed.
        JsonElement created = await coordinator.CallAsync("StartRuntimeRecovery", new
        {
            environmentId,
            backupDirectory = directory,
            confirmReplaceCurrent = true
        });
        if (disposed) return;
        SelectJob(created);
    }
    /// <summary>
    /// All four must hold: an inspected archive, owned by this environment, for the exact path now
    /// typed, with the box ticked.
    /// </summary>
    private bool RecoveryConfirmed() => verifiedBackup is JsonElement backup
        && RuntimeBackupPresentation.VerifiedSource(backup, environmentId)
        && verifiedDirectory == source.Text.Trim()
        && confirmRebuild.IsChecked.GetValueOrDefault();
    // A job accepted by this instance is polled on its exact operationId. A
    // restarted instance adopts its current worker from discovery rather than
    // starting a second job.
    private void SelectJob(JsonElement record)
    {
        string id = Value(record, "operationId");
        // A reply without an operation id is rejected; Run reports it through Fail.
        if (id.Length == 0) throw new CoordinatorException("RUNTIME_JOB_RESPONSE_INVALID");
        progressUnsupported = false;
        // Select comes before Accept so the record is accepted under the new selection's revision,
        // and replies to polls of the previous job fail their Accept.
        state.Select(id);
        pollTracker.Reset();
        retrying = false;
        timer.Interval = TaskPollPolicy.BaseInterval;
        // Moves to the Jobs tab so the new job is visible at once.
        selectedSection = "installerRuntimeJobs";
        RenderSections();
        confirmRollback.IsChecked = false;
        if (!state.Accept(record, state.Revision)) throw new CoordinatorException("RUNTIME_JOB_RESPONSE_INVALID");
        RenderJob();
    }
    private async Task Poll()
    {
        if (state.OperationId.Length == 0) return;
        // Captured before the call; if the user picks another job meanwhile, Accept rejects this
        // reply.
        int revision = state.Revision;
        JsonElement result = await coordinator.CallAsync("GetRuntimeBackupOperation", new { operationId = state.OperationId });
        if (disposed || !state.Accept(result, revision)) return;
        RenderJob();
        // Progress is read only after the status was accepted, and a sample is applied only if the
        // revision still matches.
        if (!progressUnsupported) try
        {
            JsonElement response = await coordinator.CallAsync("ReadProgress", new { operationId = state.OperationId });
            if (!disposed && revision == state.Revision && response.TryGetProperty("progress", out JsonElement sample)
                && ProgressSample.Parse(sample) is { } parsed) progress.Sample(parsed);
        }
        // A progress problem is contained to the sample itself.
        // The job's identity and state have already been accepted above.
        catch (CoordinatorException exception) { if (exception.Code == "UNKNOWN_METHOD") progressUnsupported = true; }
        catch { /* Progress is display-only. */ }
    }

    private async Task Resume(bool useRollback)
    {
        // Plain resume needs a resumable record; rollback additionally needs the ticked
        // confirmation and a record that allows rollback.
        if (state.Record is not JsonElement record || !RuntimeBackupPresentation.CanResume(record)
            || (useRollback && (!confirmRollback.IsChecked.GetValueOrDefault() || !RuntimeBackupPresentation.CanUseRollback(record)))) return;
        int revision = state.Revision;
        JsonElement updated = await coordinator.CallAsync("ResumeRuntimeBackup", new
        {
            operationId = state.OperationId,
            useRollback
        });
        if (disposed || !state.Accept(updated, revision)) return;
        // The confirmation is used once and unchecked after the coordinator accepts the resume.
        confirmRollback.IsChecked = false;
        RenderJob();
    }

    private async Task Discard()
    {
        if (state.Record is not JsonElement record || !RuntimeBackupPresentation.CanDiscard(record)) return;
        int revision = state.Revision;
        JsonElement updated = await coordinator.CallAsync("DiscardRuntimeOperation", new { operationId = state.OperationId });
        if (disposed || !state.Accept(updated, revision)) return;
        confirmRollback.IsChecked = false;
        RenderJob();
        // Discovery is re-read so the job and backup lists reflect the discarded operation.
        await Refresh();
    }

    private Task ShowFolder()
    {
        // Does nothing when the job has no saved location.
        if (savedLocation.Length > 0) machine.ShowInFolder(savedLocation);
        return Task.CompletedTask;
    }

    private void PollFailed(string code, string stoppedTitle)
    {
        // The tracker weighs this failure, its code, the current time and whether a retry is
        // already shown, and returns the action to take.
        TaskPollPolicy.Decision decision = pollTracker.Failed(code, DateTimeOffset.UtcNow, retrying);
        if (decision is TaskPollPolicy.Decision.Stop or TaskPollPolicy.Decision.PermanentStop)
        {
            // Stop decisions end polling for this job and mark its progress as disconnected.
            Report?.Invoke((stoppedTitle, "installerWorkflowRetryHint", code, false));
            timer.Stop();
            progress.Update(state.OperationId, "installerCoordinatorDisconnected",
                false, null, null, true);
            return;
        }
        // Back off to a quieter cadence instead of hammering a sick listener.
        timer.Interval = pollTracker.Interval;
        // An ignored failure only adjusts the cadence and shows nothing.
        if (decision == TaskPollPolicy.Decision.Ignored) return;
        // Otherwise the retry is reported with its flag set, and RenderControls switches the
        // footer to the retrying message.
        retrying = true;
        Report?.Invoke(("installerWorkflowPollRetrying", "installerWorkflowRetryHint", code, true));
        RenderControls();
        progress.Update(state.OperationId, "installerCoordinatorDisconnected",
            false, null, null, true);
    }

    private void RenderJob()
    {
        jobFacts.Children.Clear();
        if (state.Record is not JsonElement record)
        {
            // With no record, the saved location is cleared so Show-in-folder hides, and progress
            // is hidden.
            jobLine.Set(StatusKind.Pending, text("installerAuditNoTasks"), null);
            savedLocation = "";
            progress.SetVisible(false);
            return;
        }
        bool completed = RuntimeBackupPresentation.Completed(record);
        bool settled = RuntimeBackupPresentation.Settled(record);
        string workerState = Value(record, "state");
        string phase = text(RuntimeBackupPresentation.StageKey(Value(record, "stage")));
        string baseLine = text(RuntimeBackupPresentation.JobKindKey(Value(record, "action"))) + " · "
            + text(RuntimeBackupPresentation.JobStateKey(record));
        // Completed shows only the kind and state; not-started, needs-activation and
        // needs-recovery add a second line; any other state shows just the localized stage.
        // Example: a running job at a copy stage displays only that stage's text.
        string detail = completed ? baseLine
            : RuntimeBackupPresentation.NotStarted(record)
                ? baseLine + "\n" + text("installerRuntimeNotStarted")
                : workerState == "needs-activation" ? baseLine + "\n" + text("installerRuntimeNeedsOnline")
                : workerState == "needs-recovery" ? baseLine + "\n" + phase
                : phase;
        jobLine.Set(StatusKindMap.RowOrPending(workerState switch
        {
            "completed" when completed => "completed",
            "needs-recovery" => "attention",
            "needs-activation" => "waiting-activation",
            "not-started" => "attention",
            "superseded" => "pending",
            _ => "running",
        }), detail, null);
        savedLocation = RuntimeBackupPresentation.SavedLocation(record) ?? "";
        if (savedLocation.Length > 0)
        {
            // The folder that actually holds the result, so the operator is
            // told where the backup is written instead of hunting for it.
            var savedRow = InstallerParts.FactRow(
                text(Value(record, "action") == "backup" ? "installerRuntimeSavedIn" : "installerRuntimeBackupSource"),
                savedLocation);
            savedRow.Value.Style = (Style)Application.Current.Resources["LabCodeTextStyle"];
            jobFacts.Children.Add(savedRow);
        }
        string retainedDirectory = Value(record, "rollbackDirectory");
        bool retainedAvailable = record.TryGetProperty("rollbackAvailable", out JsonElement available)
            && available.ValueKind == JsonValueKind.True;
        // Empty when no retained copy is available, so losing availability also unchecks the
        // confirmation.
        string rollbackIdentity = retainedAvailable ? state.OperationId + "|" + retainedDirectory : "";
        if (rollbackIdentity != this.rollbackIdentity)
        {
            this.rollbackIdentity = rollbackIdentity;
            confirmRollback.IsChecked = false;
        }
        // Rollback can be confirmed only while a retained copy exists and the job is not
        // completed.
        confirmRollback.IsEnabled = retainedAvailable && !completed;
        if (retainedDirectory.Length != 0)
        {
            var retainedRow = InstallerParts.FactRow(
                text(retainedAvailable ? "installerRuntimeRetainedCopy" : "installerRuntimeRetainedCopyPending"),
                retainedDirectory);
            retainedRow.Value.Style = (Style)Application.Current.Resources["LabCodeTextStyle"];
            jobFacts.Children.Add(retainedRow);
        }
        details.Text = OperationPresentation.Format(record);
        // Passes 100 when completed and no percentage otherwise; the third argument is true only
        // for an uncompleted record in running state, and the stopped flag is set for an
        // uncompleted record that is not started or in a stopped state.
        progress.Update(state.OperationId, RuntimeBackupPresentation.StageKey(Value(record, "stage")),
            !completed && Value(record, "state") == "running",
            completed ? 100 : null, null, true, ProgressEstimator.CreatedAt(record),
            !completed && (RuntimeBackupPresentation.NotStarted(record)
                || TaskProgressPresentation.Stopped(Value(record, "state"))),
            ProgressEstimator.UpdatedAt(record));
        // Polling continues only while the record is unsettled.
        if (settled) timer.Stop();
        else timer.Start();
        RenderControls();
    }
    private void RenderControls()
    {
        RenderSections();
        jobs.IsEnabled = jobs.Items.Count > 0;
        // Classification uses the running-AI count and whether an environment is owned; a running
        // count is shown as an error, an unknown count as a warning.
        AiRunsNoticeKind aiRunsNotice = AiRunsNotice.Classify(aiRuns, environmentId.Length > 0);
        aiNotice.Visibility = aiRunsNotice == AiRunsNoticeKind.None ? Visibility.Collapsed : Visibility.Visible;
        if (aiRunsNotice != AiRunsNoticeKind.None) aiNotice.Set(
            aiRunsNotice == AiRunsNoticeKind.Running ? StatusKind.Error : StatusKind.Warning,
            aiRunsNotice == AiRunsNoticeKind.Running
                ? string.Format(CultureInfo.CurrentCulture, text(AiRunsNotice.RunningKey(aiRuns!.Value)), aiRuns!.Value)
                : text("installerWorkflowAiRunsUnknown"),
            null);
        // True when discovery names an active operation that this page is not already following to
        // a settled record, or the followed record is itself unsettled. Example: active id matches
        // a settled followed record and nothing else runs, so it is false and starts are allowed.
        bool activeState = (discovery is JsonElement discovered && Value(discovered, "activeOperationId").Length != 0
            && (state.Record is not JsonElement own || state.OperationId != Value(discovered, "activeOperationId") || !RuntimeBackupPresentation.Settled(own))) || (state.Record is JsonElement running
            && !RuntimeBackupPresentation.Settled(running));
        string key;
        // Footer precedence: running command, then retrying, then the Jobs tab's own state, then
        // another active operation, then a missing environment, then the Create or Rebuild
        // readiness checks.
        if (busy) key = "installerCoordinatorWorking";
        else if (retrying) key = "installerWorkflowPollRetrying";
        else if (selectedSection == "installerRuntimeJobs")
            key = state.Record is JsonElement current ? RuntimeBackupPresentation.Completed(current) ? "installerUxTaskComplete"
                : RuntimeBackupPresentation.NotStarted(current) ? "installerRuntimeNotStarted"
                : Value(current, "state") == "needs-activation" ? "installerRuntimeNeedsOnline"
                : Value(current, "state") == "needs-recovery" ? "installerNeedsRecovery" : "installerCoordinatorWorking"
                : activeState ? "installerRuntimeOpenPending" : "installerAuditNoTasks";
        else if (activeState) key = "installerRuntimeOpenPending";
        else if (environmentId.Length == 0) key = "installerRuntimeUnavailable";
        else if (selectedSection == "installerRuntimeCreate")
            key = discovery is JsonElement result && MaintenancePresentation.HasCapability(result, "start-runtime-backup")
                ? destination.Text.Trim().Length == 0 ? "installerUxChooseBackupDestination" : "installerReady"
                : "installerUxBackupUnsupported";
        else
            key = discovery is JsonElement result && MaintenancePresentation.HasCapability(result, "start-runtime-recovery")
                ? verifiedBackup is JsonElement backup
                    ? RuntimeBackupPresentation.VerifiedSource(backup, environmentId)
                        ? RecoveryConfirmed() ? "installerReady" : "installerUxConfirmRebuild"
                        : "installerRuntimeOwnerMismatch"
                    : "installerChooseVerifiedBackup"
                : "installerUxRebuildUnsupported";
        // A terminal state is surfaced as plain sentences; the worker's
        // machine vocabulary stays in the technical details.
        if (selectedSection == "installerRuntimeJobs" && !busy && state.Record is JsonElement finished
            && RuntimeBackupPresentation.CompletedLine(finished, text) is { } outcome)
            feedback.Text = outcome;
        else feedback.Text = text(key);
        // Starting requires no running command or active operation, the coordinator capability
        // from discovery, an environment and a destination.
        if (backup != null) backup.IsEnabled = !busy && !activeState && discovery is JsonElement supportsBackup
            && MaintenancePresentation.HasCapability(supportsBackup, "start-runtime-backup")
            && environmentId.Length != 0 && destination.Text.Trim().Length != 0;
        // Rebuild also needs the full confirmation from RecoveryConfirmed.
        if (rebuild != null) rebuild.IsEnabled = !busy && !activeState && discovery is JsonElement supportsRecovery
            && MaintenancePresentation.HasCapability(supportsRecovery, "start-runtime-recovery") && RecoveryConfirmed();
        if (resume != null) resume.IsEnabled = !busy && state.Record is JsonElement current
            && RuntimeBackupPresentation.CanResume(current);
        if (discard != null) discard.IsEnabled = !busy && state.Record is JsonElement owned
            && RuntimeBackupPresentation.CanDiscard(owned);
        // Rollback needs the ticked confirmation and a record that allows rollback.
        if (rollback != null) rollback.IsEnabled = !busy && confirmRollback.IsChecked.GetValueOrDefault() && state.Record is JsonElement retained
            && RuntimeBackupPresentation.CanUseRollback(retained);
    }
    public void Dispose()
    {
        // Set first so coordinator calls finishing after disposal drop their replies instead of
        // rendering.
        disposed = true;
        progress.Dispose();
        timer.Stop();
    }
}
