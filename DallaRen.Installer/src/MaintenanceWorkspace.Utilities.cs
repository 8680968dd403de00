/*
 * Drives the first-run onboarding card, builds the backups and diagnostics panels, runs diagnose
 * and start-services calls, and supplies small helpers that build and label controls.
 * RenderOnboarding turns the current onboarding flow's state into visibility, text and enabled
 * flags. RetireOnboarding, StopOnboardingAsync and PrepareOnboardingExitAsync share the onboarding
 * field and the retiredOnboarding list, so a closed flow leaves the list only once its CloseAsync
 * succeeds. Coordinator calls capture targetRevision first and compare it, along with closed,
 * after each await, so that results from a changed target or a closing window are refused rather
 * than shown.
 */
using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Net; using System.Net.Http; using System.Net.Http.Headers; using System.Net.NetworkInformation; using System.Net.Sockets; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Threading; using System.Threading.Tasks; using Microsoft.UI; using Microsoft.UI.Dispatching; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Automation; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Media;
using UI = Microsoft.UI.Xaml.Controls;
namespace DallaRen.Installer;
internal sealed partial class MaintenanceWorkspace:IAsyncDisposable
{
/// <summary>
/// The card shows only when onboarding is current, completion readback is verified and the
/// operation is connected. All four action buttons are collapsed first, so each early return leaves
/// none of them visible and later lines reopen only the ones that apply.
/// </summary>
void RenderOnboarding(){if(setupCard==null)return;bool present=OnboardingCurrent&&completionReadbackVerified&&operationConnected;setupCard.Visibility=present?Visibility.Visible:Visibility.Collapsed;foreach(var button in new[]{setupCreate,setupBind,setupSkip,setupCheck})if(button!=null)button.Visibility=Visibility.Collapsed;if(!present||onboarding is not {} flow)return;
// Creation applies only when the administrator is "absent", and binding only when one is
// "present", the target has AI and the flow is incomplete. Any other administrator value, such as
// "unknown", leaves both false, and the help text then falls through to the checking message.
setupCard.Visibility=flow.Complete?Visibility.Collapsed:Visibility.Visible;bool create=flow.Administrator=="absent";bool bind=flow.Administrator=="present"&&flow.Target.HasAI&&!flow.Complete;setupUsername.Header=text("installerAuthorizationUsername");setupNickname.Header=text("installerOnboardingNickname");setupPassword.Header=text("installerAuthorizationPassword");setupConfirmation.Header=text("installerOnboardingConfirmPassword");
// The credential fields appear for creation, or for binding that is not yet authorized while no
// cancellation is awaiting confirmation unless that cancellation has expired. Nickname and
// confirmation belong to creation only, and every input is disabled while the flow is busy.
setupFields.Visibility=create||bind&&!flow.BindingAuthorized&&(!flow.CancellationUnconfirmed||flow.CancellationExpired)?Visibility.Visible:Visibility.Collapsed;setupNickname.Visibility=setupConfirmation.Visibility=create?Visibility.Visible:Visibility.Collapsed;foreach(var control in new Control[]{setupUsername,setupNickname,setupPassword,setupConfirmation})control.IsEnabled=!flow.Busy;
// The status text is built as up to three lines: administrator state, then either binding state
// (checked in order: unconfirmed cancellation, bound, skipped, pending, unbound) or the no-AI note
// once complete, and finally the system name unless onboarding was skipped.
setupHelp.Text=text(flow.Complete?"installerOnboardingReady":create?"installerOnboardingAdminHelp":bind?"installerOnboardingBindingHelp":"installerOnboardingChecking");setupStatus.Text=text(flow.Administrator=="present"?"installerOnboardingAdminPresent":flow.Administrator=="absent"?"installerOnboardingAdminAbsent":"installerOnboardingAdminUnknown");if(flow.Target.HasAI&&flow.Administrator=="present")setupStatus.Text+="\n"+text(flow.CancellationUnconfirmed?(flow.CancellationExpired?"installerOnboardingCancelExpired":"installerOnboardingCancelling"):flow.Binding=="bound"?"installerOnboardingBound":flow.Skipped?"installerOnboardingSkipped":flow.Pending?(flow.BindingAuthorized?"installerOnboardingPending":"installerOnboardingPendingVerification"):"installerOnboardingUnbound");else if(flow.Complete)setupStatus.Text+="\n"+text("installerOnboardingNoAI");if(flow.SystemName.Length>0&&!flow.Skipped)setupStatus.Text+="\n"+text("installerOnboardingSystemName")+": "+flow.SystemName;
// Known error codes map to specific messages and anything else maps to the generic unknown
// message. The raw code is always added on its own line, so an unmapped code can still be
// identified.
setupError.Text=flow.ErrorCode.Length==0?"":text(flow.ErrorCode switch{"FIRST_ADMIN_USERNAME_UNAVAILABLE"=>"installerOnboardingUsernameTaken","FIRST_ADMIN_ALREADY_INITIALIZED"=>"installerOnboardingAlreadyCreated","FIRST_ADMIN_INVALID_REQUEST"=>"installerOnboardingInvalidAdmin",
"FIRST_ADMIN_INVALID_USERNAME"=>"installerAdminUsernameRule","FIRST_ADMIN_INVALID_PASSWORD"=>"installerAdminPasswordRule","FIRST_ADMIN_INVALID_NICKNAME"=>"installerAdminNicknameRule",
"AI_BINDING_AUTHORIZATION_REVOKED"or"AI_BINDING_FORBIDDEN"or"AI_BINDING_AUTHORIZATION_REQUIRED"=>"installerOnboardingAuthFailed","AI_BINDING_EXPIRED"=>"installerOnboardingExpired","AI_BINDING_CANCEL_FAILED"or"AI_BINDING_CANCEL_PENDING"=>"installerOnboardingCancelFailed","AI_BINDING_BROWSER_FAILED"=>"installerOnboardingBrowserFailed","BACKEND_SETUP_UPGRADE_REQUIRED"=>"installerOnboardingUpgradeRequired",_=>"installerOnboardingUnknown"})+"\n"+flow.ErrorCode;
setupError.Visibility=flow.ErrorCode.Length>0?Visibility.Visible:Visibility.Collapsed;
// Validate returns entries only for fields that fail, so an empty result means the form is valid.
// focusKey picks which field a server-side error points at, and it stays empty for errors that
// name no field.
setupCreate.Visibility=create?Visibility.Visible:Visibility.Collapsed;var formValues=AdministratorFormValidation.Validate(setupUsername.Text,setupNickname.Text,setupPassword.Password,setupConfirmation.Password);string focusKey=flow.ErrorCode switch{"FIRST_ADMIN_INVALID_USERNAME"or"FIRST_ADMIN_USERNAME_UNAVAILABLE"=>"username","FIRST_ADMIN_INVALID_PASSWORD"=>"password","FIRST_ADMIN_INVALID_NICKNAME"=>"nickname",_=>""};
// Any group key other than username, nickname or password takes the confirmation rule as its
// default text.
foreach(var group in setupValidation){group.Value.Visibility=create?Visibility.Visible:Visibility.Collapsed;string id=group.Key switch{"username"=>"installerAdminUsernameRule","nickname"=>"installerAdminNicknameRule","password"=>"installerAdminPasswordRule",_=>"installerAdminConfirmationRule"};
// The invalid message replaces the rule text only after the user has touched that field, so
// untouched fields keep showing the rule instead of an error.
group.Value.Text=create&&formValues.TryGetValue(group.Key,out var validationKey)&&setupTouched.Contains(group.Key)?text("installerAdminInvalidField")+" "+text(validationKey):text(id);
// A server error naming this field overrides the local result even if the field is untouched. A
// taken username gets its own message, while the other field errors repeat the rule text.
if(create&&focusKey==group.Key)group.Value.Text=text("installerAdminInvalidField")+" "+text(flow.ErrorCode is "FIRST_ADMIN_USERNAME_UNAVAILABLE"?"installerOnboardingUsernameTaken":id);
// The same text becomes the automation help text of the matching input, so assistive technology
// reads the current rule or error.
AutomationProperties.SetHelpText((FrameworkElement)(group.Key switch{"username"=>setupUsername,"nickname"=>setupNickname,"password"=>setupPassword,_=>setupConfirmation}),group.Value.Text);}
// The summary appears only for creation and only while at least one field fails local validation.
setupValidationSummary.Text=create&&formValues.Count>0?text("installerAdminCompleteFields"):"";setupValidationSummary.Visibility=create&&formValues.Count>0?Visibility.Visible:Visibility.Collapsed;
setupCreate.IsEnabled=!flow.Busy&&formValues.Count==0;
// The bind button stays hidden while an authorized binding is pending, unless its cancellation has
// expired. It is enabled when binding is already authorized, or when a username and a password
// have been entered. The username is trimmed before the length check, but the password is not.
setupBind.Visibility=bind&&(!flow.Pending||!flow.BindingAuthorized||flow.CancellationExpired)?Visibility.Visible:Visibility.Collapsed;setupBind.IsEnabled=!flow.Busy&&(!flow.CancellationUnconfirmed||flow.CancellationExpired)&&(flow.BindingAuthorized||(setupUsername.Text.Trim().Length>0&&setupPassword.Password.Length>0));
// The skip button doubles as a retry for an unconfirmed cancellation and is emphasized until that
// cancellation expires. It stays enabled during a busy pending binding so the user can still leave
// it.
setupSkip.Content=text(flow.CancellationUnconfirmed?"installerOnboardingRetryCancel":"installerOnboardingSkip");InstallerTheme.Emphasis(setupSkip,flow.CancellationUnconfirmed&&!flow.CancellationExpired);setupSkip.Visibility=bind?Visibility.Visible:Visibility.Collapsed;setupSkip.IsEnabled=!flow.Busy||flow.Pending;
// Check is offered when the administrator state is unknown or an error is showing, and never once
// the flow is complete.
setupCheck.Visibility=!flow.Complete&&(flow.Administrator=="unknown"||flow.ErrorCode.Length>0)?Visibility.Visible:Visibility.Collapsed;setupCheck.IsEnabled=!flow.Busy;
// While onboarding is incomplete, the task header reports Failed on an error, Waiting while busy
// and Ready otherwise, and the progress, results, launch and connection elements are hidden. On
// completion, the status text is copied into the summary and the header.
if(!flow.Complete){operationSummary.Text=text("installerOnboardingTitle");SetTaskHeader(flow.ErrorCode.Length>0?StatusKind.Failed:flow.Busy?StatusKind.Waiting:StatusKind.Ready,text("installerOnboardingTitle"),text(flow.Target.HasAI?"installerOnboardingDeploymentReady":"installerOnboardingDeploymentReadyNoAI"));progress.Visibility=Visibility.Collapsed;if(taskResults!=null)taskResults.Visibility=Visibility.Collapsed;if(launchTask!=null)launchTask.Visibility=Visibility.Collapsed;if(taskConnection!=null)taskConnection.Visibility=Visibility.Collapsed;taskConnectHint.Visibility=Visibility.Collapsed;taskNotice.Text=text("installerOnboardingResumeHelp");operationLayout.Target.Text=text("installerOnboardingTitle");if(returnTask!=null)InstallerTheme.Emphasis(returnTask,false);}
else{operationSummary.Text=text("installerOnboardingReady");operationNext.Text=setupStatus.Text;SetTaskHeader(StatusKind.Succeeded,text("installerOnboardingReady"),setupStatus.Text);taskNotice.Text=text("installerWorkflowConnectClientHint");}operationLayout.ArrangeActions();}
/// <summary>
/// Set while PrepareOnboardingExitAsync runs, so that a second concurrent call returns false at
/// once.
/// </summary>
bool onboardingExitBusy;
/// <summary>
/// Records whether the user agreed to close while the onboarding state could not be confirmed.
/// </summary>
bool onboardingExitAcknowledged;
/// <summary>
/// Inputs and passwords are cleared even when no flow exists. The flow is moved to
/// retiredOnboarding before its close starts in the background, so StopOnboardingAsync can wait for
/// it or retry it.
/// </summary>
void RetireOnboarding(){setupTouched.Clear();setupPassword.Password="";setupConfirmation.Password="";if(onboarding is not {} flow)return;onboarding=null;retiredOnboarding.Add(flow);_=FinishRetiredOnboarding(flow);}
/// <summary>
/// Failures are swallowed, and a flow that fails to close stays in retiredOnboarding for a later
/// StopOnboardingAsync.
/// </summary>
async Task FinishRetiredOnboarding(FirstRunOnboarding flow){try{await flow.CloseAsync();retiredOnboarding.Remove(flow);}catch{}}
/// <summary>
/// A clean stop returns true without asking. Otherwise the user is asked to confirm leaving with an
/// unknown state, which needs the window content's XamlRoot. Only the primary choice returns true.
/// </summary>
public async Task<bool> PrepareOnboardingExitAsync(){if(onboardingExitBusy)return false;onboardingExitBusy=true;try{if(await StopOnboardingAsync())return true;if(window.Content is not FrameworkElement{XamlRoot:{} root}){return false;}var result=await InstallerDialog.Show(root,text("installerOnboardingExitTitle"),DialogKind.ConfirmSafe,[InstallerDialog.Paragraph(text("installerOnboardingExitUnknown"))],text("installerOnboardingCloseUnknown"),text("installerHomeStay"));onboardingExitAcknowledged=result==ContentDialogResult.Primary;return onboardingExitAcknowledged;}finally{onboardingExitBusy=false;}}
/// <summary>
/// Each close is limited to 15 seconds, and a timeout or failure lands in the catch, shows the
/// cancel-failed error and returns false. Retired flows are removed one at a time, so ones already
/// closed are not retried. The current flow is cleared only after every close succeeds.
/// </summary>
public async Task<bool> StopOnboardingAsync(){setupPassword.Password="";setupConfirmation.Password="";try{foreach(var retired in retiredOnboarding.ToArray()){await retired.CloseAsync().WaitAsync(TimeSpan.FromSeconds(15));retiredOnboarding.Remove(retired);}if(onboarding is {} flow)await flow.CloseAsync().WaitAsync(TimeSpan.FromSeconds(15));onboarding=null;return true;}
catch{setupError.Text=text("installerOnboardingCancelFailed");setupError.Visibility=Visibility.Visible;return false;}}
public event Action<JsonElement,string,JsonElement>? RuntimeUninstalled;
List<(ContentControl,string)> labels=>registry.Labels;List<(TextBlock,string)> textLabels=>registry.Texts;
/// <summary>
/// False while a Programmatic fill is running, so change handlers can tell code-driven updates
/// apart from user edits.
/// </summary>
bool UserInput=>programmaticInput==0;
/// <summary>
/// A counter rather than a flag lets fills nest, and the finally restores it even when the fill
/// throws.
/// </summary>
void Programmatic(System.Action fill){programmaticInput++;try{fill();}finally{programmaticInput--;}}
/// <summary>
/// An id is reported only while the timer runs, the operation is connected and the id box is
/// non-empty, and null is returned otherwise.
/// </summary>
internal string? LiveOperationId{get{return timer is {IsRunning:true}&&operationConnected&&operationId.Text.Length>0?operationId.Text:null;}}
/// <summary>
/// While the poll policy says to hold power and the workspace is open, one handle is kept, and ??=
/// prevents a second hold. Otherwise the field is cleared before the old handle is disposed.
/// </summary>
void SyncObservationPower(string state,bool? executionActive=null,string transport=""){if(!closed&&TaskPollPolicy.HoldsPower(state,executionActive,transport)){observationPower??=SystemPower.Hold("DallaRen is watching a backend task");return;}var power=observationPower;observationPower=null;power?.Dispose();}
public FrameworkElement View=>workspaceRoot;
string Transport=>Selected(transport,"wsl"); string Action=>Selected(action,"install");
/// <summary>
/// The refresh button joins lockedInputs and goes through InspectBackups, so the credential check
/// runs before every inspection.
/// </summary>
StackPanel BuildBackups()
{var panel=Panel(0);panel.Children.Add(backupIntro);panel.Children.Add(backupFullHint);refreshBackups=LocalizedButton("installerRefreshBackups",async()=>await Run(InspectBackups,true),false);lockedInputs.Add(refreshBackups);panel.Children.Add(InstallerParts.FieldRow(LabelledField("installerBackup",backups),refreshBackups));
panel.Children.Add(backupListLine);panel.Children.Add(backupFacts);panel.Children.Add(backupCoverage);backupDetailsExpander=Details("installerTaskTechnicalDetails",backupTechnical);panel.Children.Add(backupDetailsExpander);
// Reviewing a restore sets the action to "restore" before planning, so Plan runs against the
// restore action.
restoreSelectionPanel.Children.Add(LabelledField("installerRestoreModules",restoreModules));panel.Children.Add(restoreSelectionPanel);panel.Children.Add(restoreImpact);Label(confirmRestore,"installerConfirmRestore");panel.Children.Add(confirmRestore);lockedInputs.AddRange([backups,restoreModules,confirmRestore]);restorePlan=AddButton(panel,"installerReviewRestore",async()=>{SetAction("restore");await Plan();},true);
return panel;}
// Backup restore is a protected task. Ask for the task credentials before inspecting the backups.
async Task InspectBackups(){if(!await EnsureTaskCredentials())return;await Inspect();}
StackPanel BuildDiagnostics()
{var panel=Panel(0);diagnoseButton=AddButton(panel,"installerDiagnose",Diagnose,true);BuildServiceControls(panel);panel.Children.Add(diagnosticsCards);BuildRuntimeStartup(panel);
startServicesNote=SecondaryWrapped();textLabels.Add((startServicesNote,"installerStartServicesNote"));startServicesNote.Text=text("installerStartServicesNote");
// The start-services note and button begin collapsed.
panel.Children.Add(startServicesNote);startServices=AddButton(panel,"installerStartServices",StartServices,true);startServicesNote.Visibility=startServices.Visibility=Visibility.Collapsed;
diagnosticsDetails=Details("installerTaskTechnicalDetails",diagnosticOutput);panel.Children.Add(diagnosticsDetails);
return panel;}
async Task Diagnose(){
if(!await EnsureTaskCredentials())return;
// For WSL targets, if the runtime startup readback says services cannot be observed, cached
// service state is cleared and rendered without calling the coordinator.
if(Transport=="wsl"&&await ReadRuntimeStartup()&&runtimeStartup is {} readback&&!RuntimeStartupPresentation.CanObserve(readback)){servicesNetwork=null;servicesLifecycle=null;RenderDiagnostics();return;}
// The revision is captured before tool preparation, and a target change during that step throws
// before any call is made. A change during the call itself is reported with whether the window
// closed or the connection boundary moved.
var revision=targetRevision;await PrepareToolsWhenRequired();if(closed||revision!=targetRevision)throw new CoordinatorException("TARGET_IDENTITY_CHANGED");var observation=await coordinator.CallAsync("Diagnose",new{target=Target(),operationId=operationId.Text,credentials=Credentials()});if(closed||revision!=targetRevision)throw StaleInput.Changed(StaleInputSite.Observation,StaleInput.Of((closed,StaleInputChange.WindowClosing),(revision!=targetRevision,StaleInputChange.ConnectionBoundary)),"Diagnose");ServiceObservationSucceeded(observation);SetInspection(observation);}
async Task StartServices(){
if(!await EnsureTaskCredentials())return;
// Whether or not the start call succeeds, the finally block runs a fresh Diagnose for the same
// target so the view reflects the real service state.
var revision=targetRevision;var started=false;try{await coordinator.CallAsync("StartInstalledServices",new{target=Target(),credentials=Credentials()});started=true;if(closed||revision!=targetRevision)throw StaleInput.Changed(StaleInputSite.Observation,StaleInput.Of((closed,StaleInputChange.WindowClosing),(revision!=targetRevision,StaleInputChange.ConnectionBoundary)),"StartInstalledServices");}finally{if(!closed&&revision==targetRevision){
// When the start failed, diagnose errors are swallowed so the original start exception propagates.
// After a successful start, diagnose failures and stale results propagate instead.
try{var observation=await coordinator.CallAsync("Diagnose",new{target=Target(),operationId=operationId.Text,credentials=Credentials()});if(closed||revision!=targetRevision){if(started)throw StaleInput.Changed(StaleInputSite.Observation,StaleInput.Of((closed,StaleInputChange.WindowClosing),(revision!=targetRevision,StaleInputChange.ConnectionBoundary)),"Diagnose");}else SetInspection(observation);}catch when(!started){}}}}
/// <summary>
/// Content is limited to a width of 1440 with spacing of 16, and padding defaults to 28 on every
/// side.
/// </summary>
static StackPanel Panel(double padding=28){Microsoft.UI.Xaml.Controls.StackPanel panel=new Microsoft.UI.Xaml.Controls.StackPanel();panel.MaxWidth=1440;panel.Spacing=16;panel.HorizontalAlignment=HorizontalAlignment.Stretch;panel.Padding=new Thickness(padding);return panel;}
static TextBlock Wrapped(double size=14)=>InstallerLabels.Wrapped(size);static TextBox Output()=>new(){IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=100,MaxHeight=340};
void Label(ContentControl control,string key)=>registry.Label(control,key);void Note(StackPanel parent,string key)=>registry.Note(parent,key);void Heading(StackPanel parent,string key)=>registry.Heading(parent,key);void Field(StackPanel parent,string key,FrameworkElement control)=>registry.Field(parent,key,control);
/// <summary>
/// The tag carries the option's value, while the label key registers the localized display text.
/// </summary>
ComboBoxItem Option(ComboBox control,string tag,string key){var item=new ComboBoxItem{Tag=tag};Label(item,key);control.Items.Add(item);return item;}
Expander Details(string key,FrameworkElement content)=>registry.Details(key,content);
/// <summary>
/// The layout is stored under its key and redrawn on resize. Back and return do nothing while a
/// command is active. For runtime backups, the footer status is mirrored into the page target
/// through a property callback and also copied once at build time, because the callback fires only
/// on later changes.
/// </summary>
FrameworkElement Utility(string key,FrameworkElement body){var page=new InstallerLayout();utilityLayouts[key]=page;page.View.SizeChanged+=(_,_)=>RenderUtilityContext();page.Title.Text=text(key);if(key!="installerBackups")textLabels.Add((page.Title,key));page.SetBack(()=>{if(!commandActive)BackRequested?.Invoke();},text("installerEditorReturn"));page.SetBody(BodyKind.Column,body);var returnButton=InstallerTheme.Button(text("installerEditorReturn"),()=>{if(!commandActive)BackRequested?.Invoke();},false);labels.Add((returnButton,"installerEditorReturn"));page.SetActions(returnButton,[]);utilityBacks[key]=returnButton;if(key=="installerRuntimeBackups"){page.SetNavigationCenter(runtimeBackups.Tabs);foreach(var command in runtimeBackups.Commands)page.Actions.Children.Add(command);runtimeBackups.CommandsChanged=page.ArrangeActions;page.ArrangeActions();runtimeBackups.FooterStatus.RegisterPropertyChangedCallback(TextBlock.TextProperty,delegate{page.Target.Text=runtimeBackups.FooterStatus.Text;});page.Target.Text=runtimeBackups.FooterStatus.Text;}if(key=="installerBackups")MoveUtilityAction(page,restorePlan,true);if(key=="installerDiagnostics")MoveUtilityAction(page,diagnoseButton,true);if(key=="installerWorkflowConnectTitle"){MoveUtilityAction(page,copyExistingAddress);MoveUtilityAction(page,launchExistingClient);}return page.View;}
/// <summary>
/// A page already stored under the same key is replaced.
/// </summary>
void AddPage(string key,FrameworkElement page,Symbol icon){pages[key]=page;}
}
