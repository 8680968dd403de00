/*
 * Turns one progress reading into the caption, percentage, worker-detail and overall-timing lines
 * that a progress view shows, with all wording looked up through the supplied text function.
 * Compose picks the caption from confirmation state, an explicit phase text, or the sample's phase
 * and stage, using PhaseKey and StageKey to map codes to text keys. It builds the worker line
 * through ResourcesReady and Amount, and the overall line from the reading's rate, remaining time,
 * elapsed time and end time.
 */
using System.Globalization;

namespace DallaRen.Installer;

public static class ProgressText
{
    public static ProgressRows Compose(ProgressReading reading,bool active,int? authoritative,string stageKey,Func<string,string> text,DateTimeOffset? endedAt=null,bool stopped=false,string? phaseText=null)
    {
        var percentage=ProgressEstimator.Percentage(active,authoritative,reading);
        var sample=reading.Sample;
        // A finished run (inactive at 100) drops the sample, so no phase caption or worker details
        // remain and the rate falls back to byte formatting.
        if(!active&&authoritative==100)sample=null;
        // The caption is chosen by priority: confirming while active, then phaseText, then a
        // running phase with an optional "step i of n", then a stopped run as phase plus stage,
        // and otherwise the stage alone.
        var cap=active&&reading.Confirming?text("installerProgressConfirming"):phaseText!=null?phaseText:active&&sample is{State:"running"}?text(PhaseKey(sample))+(sample.PhaseCount>0?" · "+string.Format(text("installerProgressStepOf"),sample.PhaseIndex,sample.PhaseCount):""):!active&&stopped&&sample is{State:"running"}?text(PhaseKey(sample))+" · "+text(StageKey(stageKey)):text(StageKey(stageKey));
        var worker=new List<string>();
        // Metadata samples give no worker details.
        if(sample!=null&&sample.Stage!="metadata")
        {
            if(ResourcesReady(sample))worker.Add(string.Format(CultureInfo.CurrentCulture,text("installerProgressResourcesReady"),sample.ItemsTotal));
            else
            {
                worker.Add(Amount(sample,text));
                // Byte progress over several items also shows an item count, e.g. "2 of 5".
                if(sample.Unit=="bytes"&&sample.ItemsTotal>1)worker.Add(string.Format(text("installerProgressItemsOf"),sample.ItemsDone,sample.ItemsTotal));
            }
            // A parallel count appears only when at least two workers are active.
            if(active&&sample.State=="running"&&sample.Active>=2)worker.Add(string.Format(text("installerProgressParallel"),sample.Active));
        }
        var overall=new List<string>();
        // Item rates use invariant one-decimal formatting, so a rate of 12.0 shows as "12"
        // followed by the items-per-second text.
        if(reading.Rate is{} rate)overall.Add(sample?.Unit=="items"?string.Create(CultureInfo.InvariantCulture,$"{rate:0.#} {text("installerProgressItemsPerSecond")}"):ByteSize.Format(rate)+"/s");
        // Phase or operation scope reads as overall remaining time, and any other scope reads as
        // remaining time for the current item.
        if(reading.Remaining is{} remaining)overall.Add(text(sample?.Scope is "phase" or "operation"?"installerProgressRemaining":"installerProgressItemRemaining")+" "+DurationText.Format(remaining));
        overall.Add(text("installerProgressTotalElapsed")+" "+DurationText.Format(reading.Elapsed));
        // The end clock is shown only after a stop or a completion at 100.
        if(!active&&endedAt is{} ended&&(stopped||authoritative==100))overall.Add(string.Format(text(stopped?"installerProgressStoppedAt":"installerProgressFinishedAt"),DurationText.Clock(ended)));
        // A stale reading is flagged only while a running sample is not being confirmed.
        if(active&&reading.Stale&&sample is{State:"running"}&&!reading.Confirming)overall.Add(text("installerProgressWaiting"));
        return new(cap,percentage is null?"":$"{percentage}%",string.Join(" · ",worker),string.Join(" · ",overall),percentage);
    }
    /// <summary>
    /// True when every item of a sized byte transfer is done but nothing has been processed yet,
    /// using Completed when Processed is null.
    /// </summary>
    public static bool ResourcesReady(ProgressSample sample)=>sample.Unit=="bytes"&&sample.Total is>0&&sample.ItemsTotal>0&&sample.ItemsDone==sample.ItemsTotal&&(sample.Processed??sample.Completed)==0;
    public static string Amount(ProgressSample sample,Func<string,string> text)
    {
        // Completed is clamped to Total, and when a byte transfer has all items done it is raised
        // to the full total; e.g. 900 of 1000 with 3 of 3 items shows as 1000 / 1000.
        var completed=sample.Total is{} total?Math.Min(sample.Completed,total):sample.Completed;
        if(sample.Unit=="bytes"&&sample.Total is{} download&&sample.ItemsTotal>0&&sample.ItemsDone==sample.ItemsTotal)completed=download;
        return sample.Unit=="bytes"
            ?ByteSize.Format(completed)+(sample.Total is{} totalBytes?" / "+ByteSize.Format(totalBytes):"")
            :sample.Total is{} items?string.Format(text("installerProgressItemsOf"),completed,items):$"{completed}";
    }

    /// <summary>
    /// Artifacts map to phase keys only for phase or operation scope, and anything else falls back
    /// to the stage key; an acquire during the copy stage gets the offline wording.
    /// </summary>
    public static string PhaseKey(ProgressSample sample)=>sample.Scope is "phase" or "operation"?(sample.Artifact switch
        {
            "metadata"=>"installerProgressPhaseMetadata",
            "native"=>"installerProgressPhaseNative",
            "maintenance-update"=>"installerProgressPhaseToolUpdate",
            "offline-source" or "offline-objects" or "offline-closure"=>"installerProgressPhaseOfflineSource",
            "acquire"=>sample.Stage=="copy"?"installerProgressPhaseAcquireOffline":"installerProgressPhaseAcquire",
            "cache"=>"installerProgressPhaseCache",
            "reconstruct"=>"installerProgressReconstruct",
            "validate"=>"installerProgressPhaseValidate",
            "offline-assets"=>"installerProgressPhaseOfflineAssets",
            "export"=>"installerProgressPhaseExport",
            "import"=>"installerProgressPhaseImport",
            _=>StageKey(sample.Stage)
        }):StageKey(sample.Stage);

    /// <summary>
    /// An unknown stage that already starts with "installer" is used as the key itself, and any
    /// other unknown stage becomes the generic working key.
    /// </summary>
    public static string StageKey(string stage)=>stage switch
        {
            "metadata"=>"installerProgressPhaseMetadata",
            "download"=>"installerProgressDownload",
            "copy"=>"installerProgressCopy",
            "verify"=>"installerProgressVerify",
            "extract"=>"installerProgressExtract",
            "reconstruct"=>"installerProgressReconstruct",
            "upload"=>"installerProgressUpload",
            "export"=>"installerProgressExport",
            _=>stage.StartsWith("installer",StringComparison.Ordinal)?stage:"installerProgressWorking"
        };
}
