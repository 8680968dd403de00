/*
 * Runs a screen that reviews and then applies a claim on a target. BeginReview shows a checking
 * state and returns a generation number, which callers test with IsCurrent. The review then ends
 * in one of two ways: ShowRefusal reports a coded refusal, or Open loads the reviewed plan and
 * decides whether an administrator username and password are needed. Apply sends the plan, the
 * transport credentials and the typed credential through the coordinator's "ApplyClaim" call,
 * checks the readback against the plan, and raises Claimed on success. Render recomputes which
 * buttons are enabled from the shared busy, checking, plan and credential fields, and it runs
 * after each change.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

internal sealed class OwnershipWorkspace
{
    private readonly ICoordinatorClient coordinator;
    /// <summary>
    /// Checked before a refusal is announced; the announcement is made only when Changed returns
    /// true for the "claim" key.
    /// </summary>
    private readonly AnnouncementGate announcements = new();
    private readonly Func<string, string> text;
    private readonly Action back;
    private readonly InstallerLayout layout = new();
    private readonly InstallerParts.StatusLinePart status = new();
    private readonly TextBlock summary = InstallerTheme.Item("");
    private readonly TextBlock scope = InstallerTheme.Text("", true);
    private readonly TextBlock detailsText = InstallerTheme.Text("", true);
    private readonly Expander details;
    private readonly Button apply;
    private readonly Button cancel;
    private readonly Button openTask;
    /// <summary>
    /// A default JsonElement has ValueKind Undefined, so a ValueKind of Object is the marker that
    /// Open has loaded a plan; Render, Apply and PreviewReady all test it.
    /// </summary>
    private JsonElement plan;
    private bool busy;
    private bool administratorRequired;
    private readonly TextBox username = new();
    private readonly PasswordBox password = new();
    private readonly StackPanel authentication = new() { Spacing = 16 };
    /// <summary>
    /// Holds the transport credentials passed to Open, which are forwarded unchanged to ApplyClaim;
    /// Clear resets it to an empty anonymous object.
    /// </summary>
    private object credentials = new { };
    private string environmentCode = "";
    private bool checking;
    /// <summary>
    /// Incremented by BeginReview, which returns the new value, and by Leave; IsCurrent compares a
    /// caller's number against it.
    /// </summary>
    private int generation;
    /// <summary>
    /// Set only through ShowTask; a non-null value comes only from a CLAIM_PENDING_OPERATION
    /// refusal.
    /// </summary>
    private Action? openPending;
    private string refusalCode = "";
    public FrameworkElement View => layout.View;
    public event Action<JsonElement>? Claimed;

    public OwnershipWorkspace(ICoordinatorClient coordinator, Func<string, string> text, Action back)
    {
        this.coordinator = coordinator; this.text = text; this.back = back;
        layout.Title.Text = text("installerClaimTitle");
        layout.SetBack(Leave, text("installerEditorReturn"));

        var body = new StackPanel { Spacing = 16 };
        body.Children.Add(summary);
        scope.Text = text("installerClaimScope"); scope.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(scope);
        username.Header = text("installerAuthorizationUsername");
        password.Header = text("installerAuthorizationPassword");
        authentication.Children.Add(username); authentication.Children.Add(password);
        body.Children.Add(authentication);
        body.Children.Add(status);
        details = new Expander { Header = text("installerTaskTechnicalDetails"), Content = detailsText, HorizontalAlignment = HorizontalAlignment.Stretch, Visibility = Visibility.Collapsed };
        body.Children.Add(details);
        layout.SetBody(BodyKind.Column, body);

        cancel = InstallerTheme.Button(text("installerCancel"), Leave, false);
        // The lambda reads openPending at click time, so a later ShowTask can replace or clear the
        // action without rebuilding the button.
        openTask = InstallerTheme.Button(text("installerEditorOpenOriginalTask"), () => openPending?.Invoke(), false);
        openTask.Visibility = Visibility.Collapsed;
        apply = InstallerTheme.Button(text("installerClaimConfirm"), async () => await Apply(), true);
        layout.SetActions(cancel, [openTask], null, apply);
        // Typing in either field reruns Render, which enables Apply once both fields are filled
        // when an administrator is required.
        username.TextChanged += (_, _) => Render();
        password.PasswordChanged += (_, _) => Render();
    }

    public void RefreshLabels()
    {
        layout.Title.Text = text("installerClaimTitle");
        scope.Text = text("installerClaimScope");
        username.Header = text("installerAuthorizationUsername");
        password.Header = text("installerAuthorizationPassword");
        details.Header = text("installerTaskTechnicalDetails");
        cancel.Content = text("installerCancel");
        openTask.Content = text("installerEditorOpenOriginalTask");
        apply.Content = text("installerClaimConfirm");
        layout.RenameBack(text("installerEditorReturn"));
    }

    /// <summary>
    /// An empty sentence hides the status line, and an empty footerKey blanks the footer instead of
    /// looking up a text.
    /// </summary>
    private void SetStatus(StatusKind kind, string sentence, string footerKey)
    {
        status.Set(kind, sentence);
        status.Visibility = sentence.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        layout.Target.Text = footerKey.Length == 0 ? "" : text(footerKey);
    }

    /// <summary>
    /// Builds up to two lines, one for the environment code and one for the refusal code; with both
    /// codes empty, as right after BeginReview, the expander is collapsed.
    /// </summary>
    private void SetDetails()
    {
        var content = new List<string>();
        if (environmentCode.Length > 0) content.Add($"{text("installerEnvironment")} · {environmentCode}");
        if (refusalCode.Length > 0) content.Add(ErrorCodeLine.Line(refusalCode, text));
        detailsText.Text = string.Join("\n", content);
        detailsText.IsTextSelectionEnabled = true;
        details.Visibility = content.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Clear runs first, and its Render happens before checking is set. The generation is
    /// incremented last, so from 3 this returns 4, and a following Leave raises it to 5, which
    /// makes IsCurrent(4) false.
    /// </summary>
    public int BeginReview(string display)
    {
        Clear(); checking = true; summary.Text = display; environmentCode = refusalCode = "";
        authentication.Visibility = Visibility.Collapsed;
        SetStatus(StatusKind.Active, text("installerClaimChecking"), "installerClaimChecking");
        SetDetails();
        ShowTask(null);
        Render();
        return ++generation;
    }

    public bool IsCurrent(int review) => review == generation;

    public bool Checking => checking;

    /// <summary>
    /// Ends the checking state. The status shows the refusal title and remedy, with the title also
    /// used as the footer key.
    /// </summary>
    public void ShowRefusal(string code, Action? openPendingTask = null)
    {
        checking = false;
        var (title, remedy) = CoordinatorFailurePresentation.ClaimRefusal(code);
        refusalCode = code;
        var message = $"{text(title)}\n{text(remedy)}";
        SetStatus(StatusKind.Rejected, message, title);
        SetDetails();
        if (announcements.Changed("claim", message, true)) InstallerTheme.Announce(status, message, true, "claim-refusal");
        // Records whether the view was loaded and attached to a XamlRoot when the refusal was
        // shown.
        DiagnosticJournal.Write(new UiFeedbackEvent("error", title, remedy, code, "installerClaimTitle", layout.View.IsLoaded && layout.View.XamlRoot != null));
        // The open-task button appears only for the pending-operation refusal code.
        ShowTask(code == "CLAIM_PENDING_OPERATION" ? openPendingTask : null);
        Render();
    }

    public async Task Open(JsonElement reviewed, object transportCredentials)
    {
        Clear(); checking = false;
        // Clone keeps the plan readable independently of the document the reviewed element came
        // from.
        plan = reviewed.Clone(); credentials = transportCredentials;
        apply.IsEnabled = false;
        authentication.Visibility = Visibility.Collapsed;
        ShowTask(null);
        var target = plan.GetProperty("target");
        var environment = MaintenancePresentation.Text(plan, "environmentId");
        summary.Text = EnvironmentPresentation.TargetLabel(target, text);
        environmentCode = environment; refusalCode = "";
        var administrator = MaintenancePresentation.Text(plan, "administrator");
        // An administrator value other than "present" or "absent" throws here, after the plan and
        // credentials have already been stored.
        if (administrator is "present" or "absent") administratorRequired = true;
        else throw new CoordinatorException("BACKEND_AUTHORIZATION_UNAVAILABLE");
        // Only "present" requires typed credentials; "absent" shows the ready status with the
        // authentication fields hidden.
        administratorRequired = administrator == "present";
        authentication.Visibility = administratorRequired ? Visibility.Visible : Visibility.Collapsed;
        SetStatus(administratorRequired ? StatusKind.Action : StatusKind.Ready, text(administratorRequired ? "installerAuthorizationRequired" : "installerAuthorizationAbsent"), "installerClaimReady");
        SetDetails();
        Render();
        await Task.CompletedTask;
    }

    private async Task Apply()
    {
        // Returns early on re-entry while busy, when the button is disabled, or when no plan is
        // loaded.
        if (busy || !apply.IsEnabled || plan.ValueKind != JsonValueKind.Object) return;
        busy = true; SetStatus(StatusKind.Active, text("installerClaimApplying"), "installerClaimApplying"); Render();
        try
        {
            var target = plan.GetProperty("target");
            var environment = MaintenancePresentation.Text(plan, "environmentId");
            // The username is trimmed, but the password is sent exactly as typed.
            var result = await coordinator.CallAsync("ApplyClaim", new { target, plan, credentials, credential = new { username = username.Text.Trim(), password = password.Password } });
            var read = OwnershipPresentation.Read(result);
            // Both the readback's environment id and its target id must match the plan. A null or
            // mismatched readback is raised as CLAIM_READBACK_MISMATCH and handled by the same
            // catch as coordinator failures.
            if (read == null || read.EnvironmentId != environment || read.TargetId != MaintenancePresentation.Text(target, "id"))
                throw new CoordinatorException("CLAIM_READBACK_MISMATCH");
            // The plan and credentials are cleared before Claimed runs, so handlers get only the
            // raw result.
            Clear(); SetStatus(StatusKind.Success, text("installerClaimCompleted"), "installerClaimCompleted"); SetDetails();
            Claimed?.Invoke(result);
            DiagnosticJournal.Write(new UiActionEvent("apply-claim", "installerClaimTitle", UiActionResult.Success, "", MaintenancePresentation.Text(target, "transport"), MaintenancePresentation.Text(target, "id")));
        }
        catch (CoordinatorException exception) { refusalCode = exception.Code; SetStatus(StatusKind.Rejected, text("installerClaimBlocked"), "installerClaimBlocked"); SetDetails(); DiagnosticJournal.Write(new UiActionEvent("apply-claim", "installerClaimTitle", UiActionResult.Failed, exception.Code)); }
        catch (Exception exception) { SetStatus(StatusKind.Rejected, text("installerClaimBlocked"), "installerClaimBlocked"); DiagnosticJournal.Write(UnhandledErrorEvent.From("apply-claim", exception)); }
        finally { password.Password = ""; busy = false; Render(); }
    }

    /// <summary>
    /// Ignored while a review or an apply is running. Raising the generation makes any in-flight
    /// review result fail IsCurrent.
    /// </summary>
    private void Leave()
    {
        if (checking || busy) return;
        generation++;
        Clear(); back();
    }

    private void ShowTask(Action? open)
    {
        openPending = open;
        openTask.Visibility = open == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Render()
    {
        // When an administrator is required, a username of only spaces trims to empty and keeps
        // Apply disabled.
        apply.IsEnabled = !busy && !checking && plan.ValueKind == JsonValueKind.Object
            && (!administratorRequired || (username.Text.Trim().Length > 0 && password.Password.Length > 0));
        // Cancel and the layout's back action are enabled and disabled together.
        cancel.IsEnabled = layout.BackEnabled = !checking && !busy;
    }

    internal bool PreviewReady => plan.ValueKind == JsonValueKind.Object && !checking && !busy;

    /// <summary>
    /// Throws unless the coordinator is a preview client. Apply still checks the enabled state that
    /// Render computed from the injected values.
    /// </summary>
    internal Task PreviewConfirm(string user, string secret)
    {
        PreviewOnly(); username.Text = user; password.Password = secret; Render(); return Apply();
    }

    internal bool PreviewLeaveHeld => !cancel.IsEnabled && !layout.BackEnabled;

    internal void PreviewLeave() { PreviewOnly(); Leave(); }

    /// <summary>
    /// Captures the status text and kind, the footer, the details text and whether the details
    /// expander is visible, all in one tuple.
    /// </summary>
    internal (string State, StatusKind Kind, string Target, string Details, bool DetailsVisible) PreviewSay =>
        (status.TextBlock.Text, status.Kind, layout.Target.Text, detailsText.Text, details.Visibility == Visibility.Visible);

    private void PreviewOnly()
    {
        if (coordinator is not PreviewCoordinatorClient) throw new InvalidOperationException("PREVIEW_REQUIRED");
    }

    /// <summary>
    /// Leaves busy, checking and administratorRequired unchanged. Its Render disables Apply because
    /// the plan becomes Undefined.
    /// </summary>
    public void Clear()
    {
        password.Password = "";
        username.Text = "";
        credentials = new { };
        plan = default;
        Render();
    }
}
