using System.Text.Json;

namespace DallaRen.Installer;
/// <summary>Terminal-aware composed-change coordinator. It owns no adapter and
/// treats the native change and every composed adapter effect as independent
/// state machines.</summary>
public sealed class CompositeChangeSession
{
    public CompositeChangeSession(CompositeChangeStamp stamp, bool nativeRequired=true)
    {
        if(stamp.IsEmpty) throw new InvalidDataException("COMPOSITE_STAMP_REQUIRED");
        this.stamp=stamp; this.nativeRequired=nativeRequired;
        // When native is not required it starts as NativeVerified, so Combine and the settled flag
        // never wait on a native half that will not run.
        if(!nativeRequired) native=CompositeChangeState.NativeVerified;
    }
    readonly object gate=new();
    CompositeChangeStamp stamp;
    CompositeChangeState native;
    CompositeChangeState backend;
    string errorCode="";
    bool backendReadback;
    bool nativeRequired=true;
    bool terminal;
    // Last-journaled snapshot of the three perceived values.
    (CompositeChangeState, CompositeChangeState, string) journaled=(
        CompositeChangeState.Reviewing,CompositeChangeState.Reviewing,"");
    public CompositeChangeStamp Stamp{get{lock(gate)return stamp;}}
    public bool NativeRequired=>nativeRequired;
    /// <summary>
    /// This relies on enum order: any native state at or below Authorized counts as not started. It
    /// is always false when native is not required.
    /// </summary>
    public bool NativeUnstarted{get{lock(gate)return nativeRequired&&native<=CompositeChangeState.Authorized;}}
    public CompositeChangeProjection Projection{get{lock(gate){
        var combined=CompositeChangeVocabulary.Combine(native,backend,nativeRequired);
        return new(combined,CompositeChangeVocabulary.MessageKey(combined,nativeRequired,backendReadback),errorCode,
            CompositeChangeVocabulary.IsSettledNative(native)||!nativeRequired,backendReadback);
}}}
    /// <summary>Bind the composed adapter operation as soon as SessionBegin
    /// allocates it, before fallible backend records prove it. The digest
    /// binding keeps all later projections on this active change.</summary>
    public bool BindBackend(string sessionDigest,string operationId)
    {
        lock(gate){
            // A different digest, an empty id, or an id that conflicts with an already bound one
            // is rejected. Rebinding the same id succeeds and changes nothing.
            if(sessionDigest!=stamp.SessionDigest||operationId.Length==0||
                (stamp.BackendOperationId.Length>0&&stamp.BackendOperationId!=operationId)) return false;
            stamp=stamp with{BackendOperationId=operationId};
            return true;
        }
    }
    public bool PublishNative(string sessionDigest,string state,string? code=null)
        => Publish(sessionDigest,"",CompositeChangeVocabulary.FromNativeSessionState(state),null,code);
    /// <summary>Publishes a native session state for this session's own digest.</summary>
    public bool TryApply(string nativeState)=>PublishNative(Stamp.SessionDigest,nativeState);
    public bool PublishNativePhase(string sessionDigest,InstallPhase phase,string? code=null)
        => Publish(sessionDigest,"",CompositeChangeVocabulary.FromNativePhase(phase),null,code);
    public bool ObserveBackend(string sessionDigest,string operationId,string state,string? code=null)
        => Publish(sessionDigest,operationId,null,CompositeChangeVocabulary.FromBackendOperation(state),code);
    /// <summary>Observe a validated inspection projection, never reinterpreting
    /// downstream text. Native terminal cannot move behind a settled backend row.</summary>
    public bool ObserveInspection(string sessionDigest,JsonElement observation)
    {
        // A non-object observation is refused before the gate is taken, and nothing is journaled.
        if(observation.ValueKind!=JsonValueKind.Object) return false;
        var overall=MaintenancePresentation.Text(observation,"overallState");
        var nativeState=observation.TryGetProperty("nativeState",out var n)&&n.ValueKind==JsonValueKind.Object
            ?MaintenancePresentation.Text(n,"state"):"";
        var error=MaintenancePresentation.Text(observation,"errorCode");
        lock(gate){
            if(sessionDigest!=stamp.SessionDigest||terminal) return false;
            // Inspection never advances native. A verified observation meets native with itself,
            // and any other state meets it with NativeIncomplete.
            if(nativeRequired&&nativeState.Length>0)
                native=CompositeChangeVocabulary.Meet(native,
                    CompositeChangeVocabulary.FromNativeObservation(nativeState)==CompositeChangeState.NativeVerified
                        ?native:CompositeChangeState.NativeIncomplete);
            var parsed=CompositeChangeVocabulary.FromOverallState(overall);
            // An unparseable (Unknown) overall state never overwrites a backend that already
            // settled as Completed or CleanupIncomplete. An empty overall state leaves backend
            // unchanged.
            if(overall.Length>0) backend=parsed==CompositeChangeState.Unknown&&backend is CompositeChangeState.Completed or CompositeChangeState.CleanupIncomplete
                ?backend:parsed;
            // Readback is true only when this inspection itself reports Completed. Publish clears
            // it on every backend state, so only a fresh inspection can confirm completion.
            backendReadback=parsed==CompositeChangeState.Completed;
            if(error.Length>0)errorCode=error;
            terminal=CompositeChangeVocabulary.IsTerminal(CompositeChangeVocabulary.Combine(native,backend,nativeRequired));
        }
        Journal();
        return true;
    }
    /// <summary>Durably journals every PERCEIVED meet as it is updated
    /// (E15: a sudden verifier death leaves the last one — native/backend/
    /// combined — with its correlation identity). Written only after the
    /// gate releases; its own failure stays on that seam.</summary>
    void Journal()
    {
        DiagnosticWord Named(CompositeChangeState s)=>DiagnosticWord.FromIdentifier(s.ToString());
        CompositeStateEvent e;
        lock(gate)
        {
            // Only a REAL change of any of the three perceived values is
            // durable (E15): a recovery loop re-Publishing the identical
            // state — and the session's own error re-offer of its clean
            // state — must add ZERO journal lines, or one failure would
            // monopolise the bounded tail against the history it explains.
            if(native==journaled.Item1&&backend==journaled.Item2&&errorCode==journaled.Item3)return;
            // The snapshot is recorded before the write, so repeated identical states are skipped
            // even if the write below fails.
            journaled=(native,backend,errorCode);
            var combined=CompositeChangeVocabulary.Combine(native,backend,nativeRequired);
            e=new((DiagnosticId)stamp.SessionDigest,(DiagnosticId)stamp.BackendOperationId,
                Named(native),Named(backend),Named(combined),(DiagnosticCode)errorCode);
        }
        // The write happens after the gate is released, so journal I/O never blocks publishers or
        // projection reads.
        DiagnosticJournal.Write(e,(DiagnosticId)("compose:"+stamp.SessionDigest));
    }
    bool Publish(string sessionDigest,string operationId,CompositeChangeState? nativeState,
        CompositeChangeState? backendState,string? code)
    {
        lock(gate){
            // An empty operation id skips the id check, which lets native publishes and unbound
            // backend observations through.
            if(sessionDigest!=stamp.SessionDigest||
                (operationId.Length>0&&stamp.BackendOperationId.Length>0&&operationId!=stamp.BackendOperationId))return false;
            if(terminal)return false;
            if(nativeState is {} ns)native=ns;
            if(backendState is {} bs){
                // The first backend observation carrying an id binds it when BindBackend has not.
                // Native publishes pass an empty id and so never bind.
                if(operationId.Length>0&&stamp.BackendOperationId.Length==0)
                    stamp=stamp with{BackendOperationId=operationId};
                backend=bs;
                backendReadback=false;
            }
            // A null or empty code keeps the previous error. Error codes are replaced but never
            // cleared.
            if(!string.IsNullOrEmpty(code))errorCode=code;
            var combined=CompositeChangeVocabulary.Combine(native,backend,nativeRequired);
            // Only non-Completed terminal states freeze Publish, so a Completed combination still
            // accepts later publishes. ObserveInspection freezes on any terminal state, including
            // Completed.
            terminal=CompositeChangeVocabulary.IsTerminal(combined)&&combined!=CompositeChangeState.Completed;
        }
        Journal();
        return true;
    }
}
public sealed record CompositeDeliveryOutcome(string State,string Code)
{
    /// <summary>
    /// Any state other than the three listed, including an empty one, maps to the failed label.
    /// </summary>
    public string LabelKey=>State switch{
        "prepared"=>"installerCompositeDeliveryPrepared","absent"=>"installerCompositeDeliveryAbsent",
        "skipped"=>"installerCompositeDeliverySkipped",_=>"installerCompositeDeliveryFailed"};
}
public sealed record CompositeReleaseSummary(
    string PlanDigest,string StackId,string ProductVersion,string FrontendId,string FrontendVersion,
    string NativeScope,string BackendScope,CompositeDeliveryOutcome Native,
    CompositeDeliveryOutcome Backend,bool Complete,string ReleaseDirectory,string NativeBundle)
{
    /// <summary>Parse and verify the frontend's exact JSON wire object. Malformed
    /// bytes cannot be reinterpreted as absence of a release.</summary>
    public static CompositeReleaseSummary Parse(JsonElement prepared)
    {
        if(prepared.ValueKind!=JsonValueKind.Object)
            throw new InvalidDataException("COMPOSITE_PREPARATION_INVALID");
        string frontendId="",frontendVersion="",nativeScope="",backendScope="";
        if(prepared.TryGetProperty("frontend",out var frontend)&&frontend.ValueKind==JsonValueKind.Object)
        {frontendId=MaintenancePresentation.Text(frontend,"componentId");frontendVersion=MaintenancePresentation.Text(frontend,"version");}
        if(prepared.TryGetProperty("changeScope",out var scope)&&scope.ValueKind==JsonValueKind.Object)
        {nativeScope=MaintenancePresentation.Text(scope,"native");backendScope=MaintenancePresentation.Text(scope,"backend");}
        static CompositeDeliveryOutcome Outcome(JsonElement parent,string name)
            =>parent.TryGetProperty(name,out var child)&&child.ValueKind==JsonValueKind.Object
                ?new CompositeDeliveryOutcome(MaintenancePresentation.Text(child,"state"),MaintenancePresentation.Text(child,"code"))
                :new CompositeDeliveryOutcome("absent","");
        var nativeDelivery=Outcome(prepared,"native");
        var backend=Outcome(prepared,"backend");
        var complete=prepared.TryGetProperty("complete",out var completeValue)&&completeValue.ValueKind==JsonValueKind.True;
        var plan=MaintenancePresentation.Text(prepared,"planDigest");
        // The plan digest must be exactly 64 hex characters, and either letter case is accepted.
        if(plan.Length!=64||plan.Any(c=>!char.IsAsciiHexDigit(c)))throw new InvalidDataException("COMPOSITE_PREPARATION_INVALID");
        // A complete preparation may have absent halves, but never a failed or skipped one.
        if(nativeDelivery.State is not("prepared"or"absent"or"failed"or"skipped")||backend.State is not("prepared"or"absent"or"failed"or"skipped")||
            (complete&&(nativeDelivery.State is"failed"or"skipped"||backend.State is"failed"or"skipped")))
            throw new InvalidDataException("COMPOSITE_PREPARATION_INVALID");
        var directory=MaintenancePresentation.Text(prepared,"releaseDirectory");
        // Parse/verifier-bound release record (RELEASE-SCHEMA.md), attached
        // only when this preparation is complete; anything forged,
        // shape-mismatched, or directory-mismatched leaves the field absent.
        return new CompositeReleaseSummary(
            plan,MaintenancePresentation.Text(prepared,"stackId"),
            MaintenancePresentation.Text(prepared,"productVersion"),frontendId,frontendVersion,nativeScope,backendScope,
            nativeDelivery,backend,complete,
            directory,MaintenancePresentation.Text(prepared,"nativeBundle"))
        { Release=complete?VerifiedRelease(prepared,directory):null };
    }
    /// <summary>The prepared document's own release object (RELEASE-SCHEMA.md),
    /// accepted only with the exact schema shape, matching digest, and the
    /// document's own release directory. Preparation stays useful without it.</summary>
    static JsonElement? VerifiedRelease(JsonElement prepared,string directory)
    {
        if(directory.Length==0||!prepared.TryGetProperty("release",out var release)||release.ValueKind!=JsonValueKind.Object)return null;
        var digest=MaintenancePresentation.Text(release,"releaseSha256");
        if(MaintenancePresentation.Text(release,"releaseDirectory")!=directory||digest.Length!=64||digest.Any(c=>!char.IsAsciiHexDigit(c)))return null;
        if(!release.TryGetProperty("modules",out var modules)||modules.ValueKind!=JsonValueKind.Array)return null;
        // Clone keeps the release element valid after the source JsonDocument is disposed.
        return release.Clone();
    }
    public JsonElement? Release{get;init;}
    public bool HasFrontend=>FrontendId.Length>0&&FrontendVersion.Length>0;
    public bool HasScope=>NativeScope.Length>0||BackendScope.Length>0;
    public bool HasNativeDelivery=>Native.State=="prepared";
    /// <summary>
    /// When both halves failed, the native failure is reported. The result is null whenever the
    /// preparation is complete.
    /// </summary>
    public CompositeDeliveryOutcome? Partial=>Complete?null:Native.State=="failed"?Native:Backend.State=="failed"?Backend:null;
    public static string ScopeKey(string half,string scope)=>(half,scope) switch{
        ("native","changed")=>"installerCompositeScopeNativeChanged",
        ("native","unchanged")=>"installerCompositeScopeNativeUnchanged",
        ("native","absent")=>"installerCompositeScopeNativeAbsent",
        ("backend","changed")=>"installerCompositeScopeBackendChanged",
        ("backend","unchanged")=>"installerCompositeScopeBackendUnchanged",
        ("backend","absent")=>"installerCompositeScopeBackendAbsent",_=>"installerCompositeScopeUnknown"};
}
