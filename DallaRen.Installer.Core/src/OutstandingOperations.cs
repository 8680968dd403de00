/*
 * Decides which unfinished maintenance operation, if any, to show for an environment, by reading
 * an inspection JSON whose "operations" array holds records that each carry a "plan" object.
 * Candidates is the shared filter for Select, SelectTask, RecordOf and HasUnfinished. It keeps
 * only records that still block, meaning they are not completed, recovered or cancelled and were
 * not superseded before execution, and it puts the newest "updatedAt" first. SelectTask binds a
 * task by environment and target id or, before an environment exists, falls back to an in-flight
 * WSL install. HomeLines turns a chosen record's state into display text keys.
 */
using System.Text.Json;
namespace DallaRen.Installer;
public sealed record OutstandingTask(string OperationId,JsonElement Target,JsonElement Record);
public sealed record HomeOperationLines(string StatusKey,string? DetailKey,string PrimaryKey);
public static class OutstandingOperationPresentation
{
    /// <summary>
    /// Entries without a LastInspection have no task; a null environment id becomes "", which sends
    /// SelectTask down its WSL fallback path.
    /// </summary>
    public static OutstandingTask? TaskOf(EnvironmentEntry entry)=>
        entry.LastInspection is {} inspection?SelectTask(inspection,entry.EnvironmentId??"",entry.Target):null;
    /// <summary>
    /// Returns resource keys (status, optional detail, primary action) rather than text.
    /// observedLive separates a run seen in progress now from one only last recorded as running;
    /// both lead to the progress view, while every other state offers resume.
    /// </summary>
    public static HomeOperationLines HomeLines(JsonElement record,bool observedLive)
    {
        string state=MaintenancePresentation.Text(record,"state");
        if(TaskProgressPresentation.IsActivelyRunning(state,true))
            return observedLive?new HomeOperationLines("installerWorkflowTaskExecuting","installerHomeTaskRunningLine","installerHomeViewProgress"):
                new HomeOperationLines("installerHomeTaskLastRunning","installerHomeTaskLastRunningLine","installerHomeViewProgress");
        // Unrecognised states, including an empty one, fall through to the generic attention
        // lines.
        return state switch
        {
            "submission-unknown" or "waiting-for-reconnect"=>new HomeOperationLines("installerHomeTaskUnconfirmed","installerOwnershipPending","installerHomeResume"),
            "transfer-paused"=>new HomeOperationLines("installerHomeTransferPaused",null,"installerHomeResume"),
            "needs-activation"=>new HomeOperationLines("installerTaskWaitingActivation",null,"installerHomeResume"),
            _=>new HomeOperationLines("installerHomeAttention","installerOwnershipPending","installerHomeResume")
        };
    }
    /// <summary>
    /// Both ids must be non-empty; the result is the operationId of the newest blocking record
    /// whose plan names this environment and target, or null.
    /// </summary>
    public static string? Select(JsonElement inspection,string environmentId,string targetId)=>
        environmentId.Length==0||targetId.Length==0?null:
            Candidates(inspection,record=>PlanText(record,"environmentId")==environmentId&&TargetId(record)==targetId)
                .Select(record=>PlanText(record,"operationId")).FirstOrDefault();
    public static OutstandingTask? SelectTask(JsonElement inspection,string environmentId,JsonElement target)
    {
        // A target without "id" gives "", and Select then returns null on the environment-bound
        // path.
        string targetId=MaintenancePresentation.Text(target,"id");
        if(environmentId.Length>0)
        {
            string? id=Select(inspection,environmentId,targetId);
            // RecordOf searches the same candidate set that Select just drew the id from; the
            // target is copied so the task does not reference the inspection's document.
            return id is null?null:new OutstandingTask(id,Copy(target),RecordOf(inspection,id));
        }
        // Before an environment header installs, operation ownership is the
        // only durable binding between WSL recovery metadata and its record.
        if(MaintenancePresentation.Text(target,"transport")=="wsl"&&
            inspection.ValueKind==JsonValueKind.Object
            &&!(inspection.TryGetProperty("environment",out var existingEnvironment)&&existingEnvironment.ValueKind==JsonValueKind.Object)
            &&MaintenancePresentation.Text(inspection.TryGetProperty("ownership",out var ownership)?ownership:default,"environmentId").Length==0
        )
        {
            // Only install-like operations (action empty or "install") that are transferring,
            // paused mid-transfer or unconfirmed qualify, and each must carry its own environment
            // and target ids; an empty caller target id accepts any target. For example, a target
            // with no id matches a record whose plan.target.id is "t1", and BindTarget then writes
            // "t1" into the target.
            var wsl=Candidates(inspection,candidate=>MaintenancePresentation.Text(candidate,"state") is
                    "transfer-paused" or "transferring" or "submission-unknown" &&
                    PlanText(candidate,"action") is "" or "install" &&
                    PlanText(candidate,"environmentId").Length>0 &&
                    TargetId(candidate).Length>0 &&(targetId.Length==0||TargetId(candidate)==targetId)).FirstOrDefault();
            // FirstOrDefault on an empty sequence yields a default element whose ValueKind is
            // Undefined, hence this check.
            return wsl.ValueKind!=JsonValueKind.Object?null:new OutstandingTask(
                PlanText(wsl,"operationId"),BindTarget(target,TargetId(wsl)),wsl.Clone());
        }
        return null;
    }
    /// <summary>
    /// True when any operation with an operationId still blocks; records without an operationId
    /// never count.
    /// </summary>
    public static bool HasUnfinished(JsonElement inspection)=>
        Candidates(inspection,_=>true).Any();
    /// <summary>
    /// A record blocks unless its state is terminal or SupersededBeforeExecution shows it was
    /// overtaken before it ran.
    /// </summary>
    public static bool Blocks(JsonElement inspection,JsonElement record)=>
        !((MaintenancePresentation.Text(record,"state") is "completed" or "recovered" or "cancelled"))&&
        !SupersededBeforeExecution(inspection,record);
    /// <summary>
    /// Recognises a failed or needs-recovery operation that never started (no current step, every
    /// step still pending, no recovery links) whose environment has since moved on. The environment
    /// must be maintenance-owned, match the record's environment and target, and have a positive
    /// revision above the record's expected revision. Any missing or mistyped field returns false,
    /// so the record keeps blocking.
    /// </summary>
    public static bool SupersededBeforeExecution(JsonElement inspection,JsonElement record)
    {
        if(MaintenancePresentation.Text(record,"state") is not ("failed" or "needs-recovery")||
            MaintenancePresentation.Text(record,"currentStep").Length>0||
            MaintenancePresentation.Text(record,"recoveryOperationId").Length>0||
            PlanText(record,"recoveryOf").Length>0||record.ValueKind!=JsonValueKind.Object||
            !record.TryGetProperty("steps",out var steps)||steps.ValueKind!=JsonValueKind.Array||
            steps.GetArrayLength()==0||steps.EnumerateArray().Any(step=>MaintenancePresentation.Text(step,"state")!="pending")||
            inspection.ValueKind!=JsonValueKind.Object||
            !inspection.TryGetProperty("environment",out var environment)||environment.ValueKind!=JsonValueKind.Object||
            MaintenancePresentation.Text(environment,"owner")!="dallaren-maintenance"||
            PlanText(record,"environmentId")!=MaintenancePresentation.Text(environment,"id")||
            TargetId(record)!=MaintenancePresentation.Text(environment,"targetId")||
            PlanText(record,"environmentId").Length==0||TargetId(record).Length==0||
            !environment.TryGetProperty("revision",out var revisionValue)||
            revisionValue.ValueKind!=JsonValueKind.Number||!revisionValue.TryGetInt64(out long current)||
            current<=0||!ExpectedRevision(record,out long expected)||expected>=current||
            !inspection.TryGetProperty("operations",out var records)||
            records.ValueKind!=JsonValueKind.Array)return false;
        // The environment's last operation must be a different, completed operation on the same
        // environment and target that expected revision current-1. Example: the record expected 3,
        // the environment is at 5, and its last operation completed expecting 4, so the record is
        // superseded; had that operation expected 3, it would not be.
        string last=MaintenancePresentation.Text(environment,"lastOperationId");
        return last.Length>0&&last!=PlanText(record,"operationId")&&records.EnumerateArray().Any(done=>
            MaintenancePresentation.Text(done,"state")=="completed"&&PlanText(done,"operationId")==last&&
            PlanText(done,"environmentId")==PlanText(record,"environmentId")&&
            TargetId(done)==TargetId(record)&&ExpectedRevision(done,out long revision)&&
            revision==current-1);
    }
    /// <summary>
    /// Reads plan.expectedEnvironmentRevision; only a non-negative whole number that fits in a long
    /// succeeds.
    /// </summary>
    static bool ExpectedRevision(JsonElement record,out long revision)
    {
        revision=-1;return record.ValueKind==JsonValueKind.Object&&record.TryGetProperty("plan",out var plan)&&
            plan.ValueKind==JsonValueKind.Object&&plan.TryGetProperty("expectedEnvironmentRevision",out var value)&&
            value.ValueKind==JsonValueKind.Number&&value.TryGetInt64(out revision)&&revision>=0;
    }
    /// <summary>
    /// Fills in a missing id only for a WSL object target when the operation target id is
    /// non-empty; any other input comes back as an unchanged copy. Each property is cloned so the
    /// rebuilt object outlives the source document.
    /// </summary>
    public static JsonElement BindTarget(JsonElement target,string operationTargetId)
    {
        if(target.ValueKind!=JsonValueKind.Object||
            MaintenancePresentation.Text(target,"id").Length>0||
            MaintenancePresentation.Text(target,"transport")!="wsl"||
            operationTargetId.Length==0)return Copy(target);
        var values=target.EnumerateObject().ToDictionary(
            p=>p.Name,p=>p.Value.Clone(),StringComparer.Ordinal);
        values["id"]=JsonSerializer.SerializeToElement(operationTargetId);
        return JsonSerializer.SerializeToElement(values);
    }
    /// <summary>
    /// A non-object inspection, or a missing or non-array "operations", gives an empty sequence.
    /// Records whose updatedAt fails to parse sort as DateTimeOffset.MinValue, after every dated
    /// record, and ties break by ordinal operationId so the order is deterministic.
    /// </summary>
    static IEnumerable<JsonElement> Candidates(JsonElement inspection,Func<JsonElement,bool> belongs)=>
        inspection.ValueKind==JsonValueKind.Object &&
        inspection.TryGetProperty("operations",out var records)&&records.ValueKind==JsonValueKind.Array
            ?records.EnumerateArray().Where(record=>
                record.ValueKind==JsonValueKind.Object &&Blocks(inspection,record)&&
                PlanText(record,"operationId").Length>0&&belongs(record))
                .OrderByDescending(record=>DateTimeOffset.TryParse(
                    MaintenancePresentation.Text(record,"updatedAt"),out var time)?time:DateTimeOffset.MinValue)
                .ThenBy(record=>PlanText(record,"operationId"),StringComparer.Ordinal)
            :[];
    static JsonElement RecordOf(JsonElement inspection,string id)=>
        Candidates(inspection,record=>PlanText(record,"operationId")==id).FirstOrDefault().Clone();
    /// <summary>
    /// Reads a key from the record's "plan"; if the record or plan has the wrong shape, the result
    /// is "".
    /// </summary>
    static string PlanText(JsonElement record,string key)=>
        record.ValueKind==JsonValueKind.Object&&record.TryGetProperty("plan",out var plan)
            ?MaintenancePresentation.Text(plan,key):"";
    /// <summary>
    /// The target id lives at plan.target.id, not on the record itself.
    /// </summary>
    static string TargetId(JsonElement record)=>
        record.ValueKind==JsonValueKind.Object&&record.TryGetProperty("plan",out var plan)&&
        plan.ValueKind==JsonValueKind.Object&&plan.TryGetProperty("target",out var target)
            ?MaintenancePresentation.Text(target,"id"):"";
    /// <summary>
    /// An Undefined (default) element becomes an empty JSON object; anything else is cloned so it
    /// no longer references the inspection's document.
    /// </summary>
    static JsonElement Copy(JsonElement value)=>value.ValueKind==JsonValueKind.Undefined?
        JsonSerializer.SerializeToElement(new {}):value.Clone();
}
