/*
 * Runs setup's online bootstrap from a welcome screen through a native install to a confirmed
 * hand-off, and reports each state as an InstallSnapshot through Changed. Detect publishes the
 * first screen and may start a background probe for the stable channel. Start (or RunSilent) runs
 * Prepare on the thread pool: it first settles any session a previous run left in the JSON
 * journal, then has a metadata helper process prepare a package, launches the native child, waits
 * for it and confirms through a health read-back. Each stage is saved to the journal so a later
 * run can resume or refuse. The gate lock guards the run, cancel and channel state that UI calls,
 * the probe callback and the background run share.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace DallaRen.Installer;

internal sealed class OnlinePreparationController : IPreparationController, IInstallerController
{
    /// <summary>
    /// The shortest time the confirming state stays on screen in an interactive window;
    /// ReadBackWithConfirmation runs this delay alongside the health read rather than after it.
    /// </summary>
    private static readonly TimeSpan ConfirmationDisplay = TimeSpan.FromMilliseconds(900);

    /// <summary>
    /// Guards running, nativeStarted, cancelPending, cancellation, channelChoice and channelChosen,
    /// which are touched from UI calls, the probe callback and the background preparation.
    /// </summary>
    private readonly object gate = new();
    private readonly SetupChannelProbe channelProbe = new();
    /// <summary>
    /// Publish swaps in a whole new snapshot and Snapshot reads it through Volatile, so another
    /// thread sees either the old or the new value in full.
    /// </summary>
    private InstallSnapshot snapshot = new(InstallPhase.Welcome, "installerSetupWelcome", null, InstallOperation.None, null, 0);
    /// <summary>
    /// Measures how long each journaled stage lasted; Publish restarts it each time the stage
    /// changes.
    /// </summary>
    private readonly Stopwatch stageClock = Stopwatch.StartNew();
    private readonly object stageGate = new();
    /// <summary>
    /// The last (message key, phase) pair sent to the diagnostic journal. Publish compares against
    /// it so repeated publishes of one stage, such as progress updates, are journaled once.
    /// </summary>
    private (string? Key, InstallPhase Phase) journaledStage;
    /// <summary>
    /// Root of the session journal; the current record lives under its csharp subfolder, and a
    /// record directly under it is read as the legacy form.
    /// </summary>
    private readonly string sessions;
    private readonly Func<bool> canHandOff;
    private readonly Func<string?> readInstalledVersion;
    private readonly SetupInstanceGate? instance;
    private readonly SetupLaunchOptions setup;
    private readonly bool explicitChannel;
    private readonly string? startupError;
    private readonly Action attach;
    private readonly Action<int> quit;
    private readonly Action<string>? log;
    private readonly Func<CancellationToken, Task<bool?>> probeChannel;
    /// <summary>
    /// Fixed at construction from the setup options. When false, ChannelChoice is null,
    /// ChooseChannel does nothing and Detect never starts the probe.
    /// </summary>
    private readonly bool offersChoice;
    private SetupChannelChoice channelChoice;
    /// <summary>
    /// Set once the operator picks a channel; passed to the probe policy so a late probe answer
    /// cannot replace that choice.
    /// </summary>
    private bool channelChosen;
    private bool running;
    private bool windowAttached;
    /// <summary>
    /// True from EnterNative until a failed launch or a failed resumed child clears it, or the next
    /// Prepare resets it. While true, Cancel is ignored and helper progress may update the
    /// snapshot.
    /// </summary>
    private bool nativeStarted;
    /// <summary>
    /// Set by a Cancel that arrives before the native child starts, so EnterNative throws instead
    /// of letting the launch go ahead.
    /// </summary>
    private bool cancelPending;
    private bool interactive;
    /// <summary>
    /// Set when a failure is shown as the earlier-unfinished-setup key; it turns CanRetry off,
    /// because retrying would only hit the same pending session.
    /// </summary>
    private bool previousUnfinished;
    private string? installedVersion;
    /// <summary>
    /// Token source of the preparation in flight, or null between runs; Cancel reads it under gate.
    /// </summary>
    private CancellationTokenSource? cancellation;

    /// <summary>
    /// Null whenever setup does not offer a choice, so callers cannot tell a default choice from no
    /// choice at all.
    /// </summary>
    public SetupChannelChoice? ChannelChoice => offersChoice ? channelChoice : null;
    public string? InstalledVersion => installedVersion;
    public event Action? ActivationRequested;
    public bool IsPreparation => true;
    public PreparationIntent PreparationIntent => default;
    /// <summary>
    /// Lock-free read paired with the Volatile.Write in Publish.
    /// </summary>
    public InstallSnapshot Snapshot => Volatile.Read(ref snapshot);
    public string Version => ReleaseVersion.Installer;
    public string PackageRevision => ReleaseVersion.Revision("bundle", null);
    public string DeliveryType => "online-bootstrap";
    public event Action<InstallSnapshot>? Changed;
    public event Action? CloseRequested;

    public InstallOptions Options { get; private set; }
    public string LogPath { get; }

    /// <summary>
    /// Stores the collaborators and fills in real defaults for the optional ones. The initial
    /// selection is the setup channel when a choice is offered and "stable" otherwise.
    /// </summary>
    public OnlinePreparationController(InstallOptions options, SetupLaunchOptions setup, bool explicitChannel,
        string? startupError, string logPath, Action attach, Action<int> quit, Action<string>? log = null,
        Func<CancellationToken, Task<bool?>>? probeChannel = null,
        // The two ambient reads below default to the real world; they are
        // injectable so the wait-and-refuse rule replays under test.
        Func<bool>? canHandOff = null, Func<string?>? readInstalledVersion = null,
        SetupInstanceGate? setupInstance = null, string? sessionsDirectory = null)
    {
        // Unless a directory is injected, sessions go under the user's local application data
        // folder.
        sessions = sessionsDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaRen", "Maintenance", "distribution", "online-sessions");
        this.canHandOff = canHandOff ?? AppLauncher.CanHandOff;
        this.readInstalledVersion = readInstalledVersion ?? ReadInstalledVersion;
        instance = setupInstance;
        Options = options;
        this.setup = setup;
        this.explicitChannel = explicitChannel;
        this.startupError = startupError;
        LogPath = logPath;
        this.attach = attach;
        this.quit = quit;
        this.log = log;
        this.probeChannel = probeChannel ?? ProbeStableChannel;
        // Decided once here; later changes to setup are not seen.
        offersChoice = UpdateChannelPolicy.SetupOffersChoice(setup);
        var initialChannel = offersChoice ? setup.Channel : "stable";
        channelChoice = new SetupChannelChoice(initialChannel, true);
    }

    public void ChooseChannel(string channel)
    {
        lock (gate)
        {
            // Ignored while a run is in progress, when no choice is offered, when the policy
            // rejects the channel, or when it is already selected; in each of these cases no
            // Changed event fires.
            if (running || !offersChoice || !channelChoice.CanChoose(channel) || channelChoice.Selected == channel)
            {
                return;
            }

            // The operator's explicit word wins for the rest of this run: an
            // offer arriving later changes nothing already chosen.
            channelChoice = channelChoice with { Selected = channel };
            // Recording the explicit pick lets ApplyChannelProbe refuse later probe results.
            channelChosen = true;
        }
        // Raised after the lock is released, so a handler that reads Snapshot or calls back into
        // the controller does not run while gate is held.
        Changed?.Invoke(Snapshot);
    }

    /// <summary>
    /// Must come before Detect for an interactive run: Detect only reads the installed version and
    /// starts the channel probe once windowAttached is true. Activation requests from a second
    /// instance are forwarded when an instance gate was supplied.
    /// </summary>
    public void AttachWindow(nint handle)
    {
        windowAttached = true;
        attach();
        instance?.OnActivation(() => ActivationRequested?.Invoke());
    }

    /// <summary>
    /// Default installed-version reader: the Version string under the machine-wide 64-bit
    /// maintenance key. It returns null off Windows, when the key or value is missing, non-string
    /// or empty, or when the read throws.
    /// </summary>
    private static string? ReadInstalledVersion()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var maintenance = root.OpenSubKey("Software\\DallaRen\\Maintenance");
            return maintenance?.GetValue("Version") is string value && value.Length > 0
                ? value : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Marks a managed install as present exactly when Detect found an installed version.
    /// </summary>
    private InstallSnapshot Welcome(string key = "installerSetupWelcome") => new(
        InstallPhase.Welcome, key, null, InstallOperation.None, null, 0, ManagedInstallPresent: installedVersion is not null);

    /// <summary>
    /// Publishes the opening snapshot: an error carrying startupError, or the welcome screen.
    /// </summary>
    public void Detect()
    {
        // Silent runs never attach a window, so for them installedVersion stays null and the
        // welcome snapshot reports no managed install.
        if (windowAttached && startupError is null)
        {
            installedVersion = readInstalledVersion();
        }

        // A startup error is published with exit code 87 and a message key derived from the error
        // text, and Start refuses to run afterwards.
        Publish(startupError is not null ? new InstallSnapshot(
            InstallPhase.Error, SetupSourcePolicy.MessageKey(startupError), null, InstallOperation.None,
            startupError, 87) : Welcome());

        // Start asking while the operator reads the head, not after the first
        // runtime has been paid for.
        if (windowAttached && startupError is null && offersChoice && setup.Channel == "stable")
        {
            // The probe runs only when the offered setup channel is stable; its answer arrives
            // later on another thread through ApplyChannelProbe.
            channelProbe.Start(probeChannel, ApplyChannelProbe);
        }
    }

    /// <summary>
    /// Callback for the probe result: the policy sees the current choice, whether the operator
    /// already chose, and whether a run is in progress, and returns null for no change.
    /// </summary>
    private void ApplyChannelProbe(bool stablePublished)
    {
        SetupChannelChoice? changed;
        lock (gate)
        {
            // Deciding and storing under one lock keeps a ChooseChannel or Prepare that runs at
            // the same moment from being overwritten by a stale decision.
            changed = UpdateChannelPolicy.AfterProbe(channelChoice, stablePublished, channelChosen, running);
            if (changed is not null)
            {
                channelChoice = changed;
            }
        }
        if (changed is not null)
        {
            Changed?.Invoke(Snapshot);
        }
    }

    /// <summary>Waits, bounded, for the in-flight aggregate request and
    /// returns the choice as known at that moment. Naming the channel the
    /// Start would actually start on matters precisely when this has to
    /// wait: a fallback that lands while the operator is reading must not
    /// be answered from a choice sampled underneath it.</summary>
    internal async Task<SetupChannelChoice?> SettleChannelAsync(TimeSpan wait, CancellationToken cancel)
    {
        // Waits for the probe, bounded by wait or cancel, and then samples ChannelChoice, so the
        // returned choice already includes any probe answer that landed during the wait.
        await channelProbe.SettleAsync(wait, cancel);
        return ChannelChoice;
    }

    /// <summary>
    /// Ignored while a run is in progress; PrepareCore reads Options when it builds the helper
    /// command, so the options in use for a run stay fixed.
    /// </summary>
    public void SetOptions(InstallOptions options)
    {
        if (!running)
        {
            Options = options;
        }
    }

    /// <summary>
    /// The operation argument is not used. The run is fire-and-forget. Prepare sets running before
    /// its first await, so a second Start from the same thread right after this one returns does
    /// nothing.
    /// </summary>
    public void Start(InstallOperation operation)
    {
        if (!running && startupError is null)
        {
            _ = RunInteractive();
        }
    }

    public Task RequestExitAndContinue() => Task.CompletedTask;

    /// <summary>
    /// The same as Start: a new preparation starts over, beginning with the journal check.
    /// </summary>
    public void RetryAfterExit()
    {
        Start(InstallOperation.None);
    }

    /// <summary>
    /// Reads nativeStarted without taking gate; Cancel checks it again under the lock.
    /// </summary>
    public bool CanCancel => !nativeStarted;

    /// <summary>
    /// Retry is offered unless setup failed at startup or the last failure pointed at an earlier
    /// unfinished setup.
    /// </summary>
    public bool CanRetry => startupError is null && !previousUnfinished;

    /// <summary>
    /// Cancel has effect only before the native child starts. Setting cancelPending covers the
    /// window before EnterNative, and cancelling the token kills the metadata helper, whose failed
    /// exchange then ends in the cancelled branch of PrepareCore.
    /// </summary>
    public void Cancel()
    {
        CancellationTokenSource? source;
        lock (gate)
        {
            // Checking nativeStarted and setting cancelPending under the same lock as EnterNative
            // means a Cancel either stops the launch or is ignored, never half of each.
            if (nativeStarted)
            {
                // The native child has owned the session since this call began;
                // there is nothing here left to ask it to stop.
                return;
            }

            cancelPending = true;
            source = cancellation;
        }

        // Prepare disposes the source when its run ends, so a source read just before that can
        // already be disposed; that case is swallowed as too late to matter.
        try
        {
            // The metadata helper is started under this same token, so a
            // request that lands while the runtime is still being fetched
            // kills the helper rather than waiting it out.
            source?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Called right before the native process starts. A Cancel that arrived earlier turns into an
    /// OperationCanceledException here, before any child exists.
    /// </summary>
    internal void EnterNative(CancellationToken token)
    {
        lock (gate)
        {
            if (cancelPending)
            {
                throw new OperationCanceledException(token);
            }
            nativeStarted = true;
        }
    }

    // The resumed path runs the child before it re-arms cancellation, under
    // the same gate Cancel takes.
    internal void EnterResumedNative()
    {
        // Unlike EnterNative this ignores cancelPending, because by now a child process already
        // exists and owns the session.
        lock (gate)
        {
            nativeStarted = true;
        }
    }

    public void Quit()
    {
        // Refused while a preparation is in progress.
        if (running)
        {
            return;
        }
        // Nothing that could choose a channel afterwards.
        channelProbe.Stop();
        // The exit code handed to the host is whatever the current snapshot carries, e.g. 3010
        // after a restart-required result or 0 after success.
        quit(Snapshot.ExitCode);
        CloseRequested?.Invoke();
    }

    public void LaunchApp()
    {
    }

    public Task OpenMaintenance() => Task.CompletedTask;

    /// <summary>
    /// Non-interactive entry: no window is attached, so Detect only publishes the welcome or
    /// startup-error snapshot, and interactive stays false, so the read-back adds no display delay.
    /// </summary>
    public async Task RunSilent()
    {
        // A startup error has already been published by Detect and is left as the final state.
        Detect();
        if (startupError is not null)
        {
            return;
        }

        // Without a desktop to hand off to, a per-user choice has nobody to
        // ask afterwards.
        if (!canHandOff())
        {
            // The exit code comes from InstallerPolicy applied to the given status value; the
            // error key and detail name the need for an interactive session.
            Publish(new(InstallPhase.Error, "installerSetupNeedsDesktop", null, InstallOperation.None,
                "SETUP_INTERACTIVE_SESSION_REQUIRED",
                InstallerPolicy.ExitCode(unchecked((int)0x80070659), false, false)));
            return;
        }

        // Runs the same preparation as the interactive path, but the window is never closed
        // automatically.
        await Prepare();
    }

    /// <summary>
    /// Interactive runs set interactive so the read-back keeps the confirmation on screen.
    /// </summary>
    private async Task RunInteractive()
    {
        interactive = true;
        await Prepare();
        // A failed preparation stays open showing the error the operator must
        // read; only a completed one closes.
        if (Snapshot.Phase == InstallPhase.Success)
        {
            // Restart-required and error results leave the window open; only Success quits on its
            // own.
            Quit();
        }
    }

    /// <summary>
    /// Single place where the visible state changes: stores the snapshot, journals stage
    /// transitions and notifies listeners.
    /// </summary>
    private void Publish(InstallSnapshot value)
    {
        // Stored before journaling, so a Changed handler or another thread reading Snapshot
        // already sees the new value.
        Volatile.Write(ref snapshot, value);
        lock (stageGate)
        {
            // Only a change of key or phase counts as a new stage; a progress-only update with the
            // same key is not journaled again.
            if (value.MessageKey != journaledStage.Key || value.Phase != journaledStage.Phase)
            {
                journaledStage = (value.MessageKey, value.Phase);
                var elapsed = stageClock.ElapsedMilliseconds;
                stageClock.Restart();
                // The diagnostic code is the text before the first colon or newline. For example,
                // a detail of "MAINTENANCE_READBACK_FAILED: x" gives
                // "MAINTENANCE_READBACK_FAILED". A null detail gives an empty string, and the code
                // is only sent for Error snapshots.
                var code = value.Detail?.Split(new[] { ':', '\n' }, 2)[0].Trim() ?? "";
                DiagnosticJournal.Write(new SetupStageEvent(value.MessageKey,
                    DiagnosticWord.FromIdentifier(value.Phase.ToString()), elapsed,
                    value.Phase == InstallPhase.Error ? code : ""));
                // The log callback is best effort; a failure there must not stop listeners from
                // being notified.
                try
                {
                    log?.Invoke($"DallaRen BA: phase={value.Phase} key={value.MessageKey} code={(value.Phase == InstallPhase.Error && DiagnosticCode.IsCode(code) ? code : "-")}");
                }
                catch (Exception)
                {
                }
            }
        }
        // Raised outside stageGate so handlers cannot block stage journaling.
        Changed?.Invoke(value);
    }

    /// <summary>
    /// Starts the helper executable that sits next to this program; a null process is turned into
    /// an IOException carrying a code.
    /// </summary>
    private static Process StartMetadataHelper() =>
        Process.Start(GoChildProcess.StartInfo(Path.Combine(AppContext.BaseDirectory, "metadata-helper.exe")))
        ?? throw new IOException("METADATA_HELPER_START_FAILED");

    /// <summary>Asks the metadata helper whether the <c>stable</c> manifest is
    /// currently published, for setup's pre-run choice.
    /// <para>
    /// The answer may arrive after <see cref="Detect"/> has returned or after
    /// the window has closed, so nothing here may assume it is the first
    /// publication: the caller drops it once anything has chosen explicitly.
    /// A preview-first client never makes this request.
    /// </para>
    /// <para>
    /// This native head must not decode or validate the manifest itself; it
    /// asks the helper to.
    /// </para>
    /// </summary>
    private static async Task<bool?> ProbeStableChannel(CancellationToken stop)
    {
        // Flow: read the bootstrap config, start the helper, send one probe-channel request, close
        // stdin, then read one JSON object per line. A stable channel line sets available and an
        // error line records its detail. Any other line, including a channel line for another
        // channel, throws. The answer is null on a nonzero exit, on stop, or on any exception.
        var clock = Stopwatch.StartNew();
        bool? available = null;
        int? exitCode = null;
        string? failure = null;
        try
        {
            // The config read ignores stop; cancellation acts only by killing the helper, which
            // closes its output and ends the read loop.
            using var config = JsonDocument.Parse(await File.ReadAllTextAsync(
                Path.Combine(AppContext.BaseDirectory, "setup-bootstrap-config.json"), CancellationToken.None));
            using var helper = StartMetadataHelper();
            var exited = false;
            try
            {
                // Killing on stop is the only way a pending read is interrupted, since the reads
                // below use CancellationToken.None.
                using var _ = stop.Register(() =>
                {
                    try { if (!helper.HasExited) { helper.Kill(); } }
                    catch (InvalidOperationException) { }
                });
                // Drained concurrently so the helper can never stall on a
                // full stderr pipe.
                var stderr = helper.StandardError.ReadToEndAsync(CancellationToken.None);
                // stdin is closed after the single request, which marks the end of input for the
                // helper.
                await helper.StandardInput.WriteAsync(JsonSerializer.Serialize(
                    new { command = "probe-channel", config = config.RootElement, channel = "stable" }));
                helper.StandardInput.Close();

                string? line;
                // If several stable channel lines arrive, the last one wins.
                while ((line = await helper.StandardOutput.ReadLineAsync(CancellationToken.None)) is not null)
                {
                    // A line over 1048576 characters is rejected before it is parsed.
                    if (line.Length > 1048576)
                    {
                        throw new InvalidDataException("METADATA_HELPER_RESPONSE_TOO_LARGE");
                    }
                    using var response = JsonDocument.Parse(line);
                    var root = response.RootElement;
                    // A missing type, channel, available or detail property throws, and the outer
                    // catch turns that into a null answer.
                    switch (root.GetProperty("type").GetString())
                    {
                        case "channel" when root.GetProperty("channel").GetString() == "stable":
                            available = root.GetProperty("available").GetBoolean();
                            break;
                        case "error":
                            failure = root.GetProperty("detail").GetString();
                            break;
                        default:
                            throw new InvalidDataException("INVALID_METADATA_HELPER_RESPONSE");
                    }
                }
                // stderr is awaited before waiting for exit, so its drain has finished by the time
                // exited is set.
                await stderr;
                await helper.WaitForExitAsync(CancellationToken.None);
                exited = true;
            }
            finally
            {
                // Every path that did not reach the normal exit kills the helper if it is still
                // alive and waits for it, so ExitCode can be read below.
                if (!exited)
                {
                    // One exit path for every cause: a dead pipe must not leave
                    // the helper running behind a now-worthless request.
                    try { if (!helper.HasExited) { helper.Kill(); } }
                    catch (InvalidOperationException) { }
                    await helper.WaitForExitAsync(CancellationToken.None);
                }
                // Read in the finally so the journal event records the exit code on failing paths
                // too.
                exitCode = helper.ExitCode;
            }
            // A cancelled probe is reported as unknown even when the helper finished cleanly.
            if (exitCode != 0 || stop.IsCancellationRequested)
            {
                available = null;
            }
        }
        catch (Exception error)
        {
            available = null;
            // Keeps a detail the helper already reported; otherwise only IO and data errors
            // contribute their message, and anything else is recorded as a generic probe failure.
            failure ??= error is IOException or InvalidDataException ? error.Message : "CHANNEL_PROBE_FAILED";
        }
        // Every probe, successful or not, leaves one journal event with its answer, exit code,
        // code prefix, cancellation flag and duration.
        DiagnosticJournal.Write(new SetupChannelProbeEvent("stable", available, exitCode,
            failure?.Split(new[] { ':', '\n' }, 2)[0].Trim(),
            stop.IsCancellationRequested, clock.ElapsedMilliseconds));
        return available;
    }

    /// <summary>A fresh read, shown for a fixed moment, so the operator sees
    /// the state rather than a window that appeared already finished. The
    /// display floor and the read run together — it must never lengthen a
    /// silent install, which has no window at all.</summary>
    private async Task<MaintenanceHealth> ReadBackWithConfirmation()
    {
        // The delay and the read run at the same time, so the total is the longer of the two: a
        // 200 ms read shows for 900 ms, while a 1500 ms read takes 1500 ms. Without an interactive
        // window, the delay is an already-completed task.
        var shown = interactive && windowAttached ? Task.Delay(ConfirmationDisplay) : Task.CompletedTask;
        // The health read runs on the thread pool so it stays off the caller's thread.
        var health = await Task.Run(MaintenanceHealthReader.Read);
        await shown;
        return health;
    }

    /// <summary>
    /// The current journal record; ResumePending also reads a legacy current.json directly under
    /// the sessions root.
    /// </summary>
    private string JournalPath => Path.Combine(sessions, "csharp", "current.json");

    /// <summary>
    /// Replaces the whole record each time, so a field left out of a later stage (such as the plan)
    /// is gone from the journal afterwards.
    /// </summary>
    private void Save(object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(JournalPath)!);
        // Writing a temporary file, flushing it to disk and moving it over the record means a
        // reader finds either the old record or the complete new one, never a partial write.
        var temporary = JournalPath + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, value);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, JournalPath, true);
    }

    /// <summary>
    /// Settles a session an earlier run left behind, looking at the legacy record first and then
    /// the current one. It returns true when it produced the final state itself, false when a new
    /// session may start, and throws when the recorded session blocks a new one.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task<bool> ResumePending(string bootId)
    {
        // A file that does not exist is skipped, so with no records at all the method returns
        // false.
        foreach (var path in new[] { Path.Combine(sessions, "current.json"), JournalPath })
        {
            if (!File.Exists(path)) { continue; }
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var record = document.RootElement;
            var stage = record.GetProperty("stage").GetString();
            // Only schema version 1 with one of the five known stages is accepted; anything else
            // throws, and the new run does not go ahead.
            if (record.GetProperty("schemaVersion").GetInt32() != 1 ||
                stage is not ("starting" or "waiting" or "completed" or "failed" or "restart-required"))
            {
                throw new IOException("PREVIOUS_SETUP_SESSION_INVALID: " + path);
            }

            // The retired session log is only read; it is never written back.
            var legacy = path != JournalPath;
            // A missing or unparsable boot id is passed as null. The current boot, when
            // unreadable, becomes Guid.Empty, which matches no recorded boot.
            Guid? loggedBoot = record.TryGetProperty("bootId", out var legacyBoot) &&
                Guid.TryParse(legacyBoot.GetString(), out var loggedBootGuid) ? loggedBootGuid : null;
            // An unreadable boot id ("unknown") matches no recorded boot.
            var decision = SetupResumePolicy.Classify(stage, loggedBoot, Guid.TryParse(bootId, out var currentBoot) ? currentBoot : Guid.Empty, () =>
                legacy
                    ? record.GetProperty("process").GetProperty("pid").GetInt32()
                    : record.TryGetProperty("pid", out var currentPid) ? currentPid.GetInt32() : 0);
            // Advance means this record needs nothing more; the loop moves on to the next file.
            if (decision == SetupResumeDecision.Advance)
            {
                continue;
            }
            // A pending restart ends the run: a restart-required record is shown again as restart
            // required with exit code 3010, and any other stage is refused with a pending-restart
            // error.
            if (decision == SetupResumeDecision.FinishPendingRestart)
            {
                JournalResume(stage, "restart-required");
                if (stage == "restart-required")
                {
                    Publish(new InstallSnapshot(InstallPhase.RestartRequired, "installerSetupRestartRequired",
                        null, InstallOperation.None, null, 3010,
                        PreparationStage: PreparationStage.Verify));
                    return true;
                }
                throw new IOException("PREVIOUS_SETUP_PENDING_RESTART_REQUIRED: " + path);
            }

            // The legacy record nests pid and created under process; the current one stores them
            // at the top level, with a missing pid read as 0.
            var pid = legacy
                ? record.GetProperty("process").GetProperty("pid").GetInt32()
                : record.TryGetProperty("pid", out var logPid) ? logPid.GetInt32() : 0;
            Process process;
            try
            {
                // A pid that no longer exists means the child is gone; the outcome is journaled
                // and the next record is checked.
                process = Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                JournalResume(stage, "process-gone");
                continue;
            }

            using var ownProcess = process;
            // Creation time guards against a reused pid: legacy records hold a FILETIME, current
            // ones hold UTC ticks, and each is compared in its own unit.
            var createdFromJournal = legacy
                ? record.GetProperty("process").GetProperty("created").GetInt64()
                : record.GetProperty("created").GetInt64();
            var createdMatches = legacy
                ? process.StartTime.ToUniversalTime().ToFileTimeUtc()
                : process.StartTime.ToUniversalTime().Ticks;
            if (createdMatches != createdFromJournal)
            {
                JournalResume(stage, "process-reused");
                continue;
            }
            // A live process with the matching start time must also run the recorded executable
            // (compared case-insensitively), or the resume is refused.
            var executable = record.GetProperty("package").GetProperty("executable").GetString();
            if (!string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("PREVIOUS_SETUP_IMAGE_MISMATCH: " + path);
            }

            var handoff = record.GetProperty("handoff");
            var ready = handoff.GetProperty(legacy ? "readyToken" : "ReadyToken").GetString()!;
            // The ready token must be 32 hex digits in the N format before it is used to build an
            // event name.
            if (!Guid.TryParseExact(ready, "N", out _))
            {
                throw new IOException("PREVIOUS_SETUP_SESSION_INVALID");
            }
            // Opens the named ready event if it exists and creates it otherwise, so its signalled
            // state can be checked after the child exits.
            using var ready_ = EventWaitHandle.TryOpenExisting(MaintenanceHandoff.EventName(ready), out var existing)
                ? existing
                : new EventWaitHandle(false, EventResetMode.ManualReset, MaintenanceHandoff.EventName(ready));

            // The child is already running, so from here Cancel is ignored.
            EnterResumedNative();
            JournalResume(stage, "waiting-for-child");
            Publish(new InstallSnapshot(InstallPhase.Preparation, "installerSetupVerifying", null,
                InstallOperation.None, null, 0, PreparationStage: PreparationStage.Verify));
            await process.WaitForExitAsync();
            // Exit codes 1641 and 3010 both end as restart required: the current journal path gets
            // a restart-required record even when the record came from the legacy file.
            if (process.ExitCode is 1641 or 3010)
            {
                JournalResume(stage, "restart-required");
                Save(new { schemaVersion = 1, stage = "restart-required", bootId = bootId });
                Publish(new InstallSnapshot(InstallPhase.RestartRequired, "installerSetupRestartRequired", null,
                    InstallOperation.None, null, 3010,
                    PreparationStage: PreparationStage.Verify));
                return true;
            }
            // A failed resumed child makes Cancel usable again and lets the loop look at the next
            // record; if none resumes, the method returns false and a new session starts.
            if (process.ExitCode != 0)
            {
                JournalResume(stage, "child-failed");
                lock (gate)
                {
                    nativeStarted = false;
                }
                continue;
            }
            // WaitOne(0) only tests the manual-reset event's state; the child must have signalled
            // it before exiting.
            if (!ready_.WaitOne(0))
            {
                JournalResume(stage, "ready-not-confirmed");
                throw new IOException("MAINTENANCE_READY_NOT_CONFIRMED: " + path);
            }
            // Keeps the rest of the verifying snapshot and changes only the message, clearing
            // progress.
            Publish(Snapshot with { MessageKey = "installerSetupConfirmingOpened", Progress = null, NativeProgress = null });
            var maintenance = await ReadBackWithConfirmation();
            // The resumed install counts only if the maintenance side reads back as registered and
            // healthy, with no error.
            if (!maintenance.Registered || !maintenance.Healthy || maintenance.Error is not null)
            {
                JournalResume(stage, "readback-failed");
                throw new IOException("MAINTENANCE_READBACK_FAILED");
            }
            JournalResume(stage, "completed");
            // Only the current schema is written back.
            if (!legacy)
            {
                // A legacy record is left as it was; the completed record is written only to the
                // current path.
                Save(new { schemaVersion = 1, stage = "completed", bootId = bootId });
            }
            // Signalled only after the read-back succeeded.
            MaintenanceHandoff.Signal(setup.ReadyToken);
            Publish(new InstallSnapshot(InstallPhase.Success, "installerCompleted", null,
                InstallOperation.None, null, 0, PreparationStage: PreparationStage.Verify));
            return true;
        }
        // No record led to a resume or a final state.
        return false;
    }

    private async Task Prepare()
    {
        // Each run gets a fresh token source, and the flags are reset under gate so a Cancel from
        // the previous run does not carry over.
        using var cancel = new CancellationTokenSource();
        lock (gate)
        {
            running = true;
            nativeStarted = false;
            cancelPending = false;
            cancellation = cancel;
        }
        try
        {
            // The whole preparation runs on the thread pool; PrepareCore catches its own failures
            // and publishes them.
            await Task.Run(() => PrepareCore(cancel));
        }
        finally
        {
            // Cleared before the source is disposed at the end of the method; Cancel swallows the
            // disposed case for a source it read just before this.
            lock (gate)
            {
                cancellation = null;
                running = false;
            }
        }
    }

    private async Task PrepareCore(CancellationTokenSource cancel)
    {
        // Collects helper progress for the session and later receives the child's exit code for
        // failure reporting.
        var progressJournal = new SetupProgressJournal();
        // "unknown" stands in when the boot id cannot be read; ResumePending treats it as matching
        // no recorded boot.
        var currentBootId = WindowsBootId.Read()?.ToString("D") ?? "unknown";
        var session = Guid.NewGuid().ToString("D");
        // The child log goes under the temp folder with a millisecond UTC timestamp in its name.
        var childLog = Path.Combine(Path.GetTempPath(), Constants.AppId,
            Constants.ChildInstallLogPrefix + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".log");
        // A pending session is settled before a new one is recorded, so it is never overwritten,
        // not even by the failure it ends in.
        var settling = true;
        // While settling is true, failures skip the cancelled branch and are not saved as failed,
        // so the earlier session's record survives for the next run.
        try
        {
            // A resumed or refused earlier session ends this run; a refusal throws into the
            // generic branch and is shown there.
            if (await ResumePending(currentBootId))
            {
                return;
            }
            settling = false;
            // The first record of the new session replaces whatever ResumePending left.
            Save(new { schemaVersion = 1, stage = "starting", bootId = currentBootId, session = session });
            // The current user's owner SID goes into the operation config.
            using var individual = WindowsIdentity.GetCurrent();
            using var helper = StartMetadataHelper();
            // Cancelling kills the helper, which makes the exchange below fail; the cancelled
            // branch then takes over because the token is cancelled.
            using var _ = cancel.Token.Register(() =>
            {
                try { if (!helper.HasExited) { helper.Kill(); } }
                catch (InvalidOperationException) { }
            });
            var paths = new
            {
                machine = Constants.MachinePackageRoot, user = Constants.UserPackageRoot,
                manifestDirectory = LocalMetadataPolicy.SetupManifestDirectory
            };
            // The command carries the options, package roots, config path, manifest directory,
            // boot id and the selected channel when a choice was offered.
            var command = new MetadataCommand("prepare", JsonSerializer.SerializeToElement(OperationConfig.From(
                    Options,
                    paths.machine, paths.user,
                    Path.Combine(AppContext.BaseDirectory, "setup-bootstrap-config.json"),
                    paths.manifestDirectory, progressJournal, individual.Owner!.Value)),
                BootId: currentBootId, ChannelChoice: ChannelChoice?.Selected);
            var helperResult = await HelperProtocol.RunAsync(helper, command,
                message =>
                {
                    progressJournal.Progress("setup-" + session, message);
                    // Every helper message is journaled, but the snapshot only follows it once the
                    // native child has started and the current phase is busy. Percent is shown
                    // only for the install stage; other stages show a null percent.
                    if (nativeStarted && InstallerPolicy.IsBusy(Snapshot.Phase))
                    {
                        Publish(Snapshot with
                        {
                            MessageKey = message.MessageKey,
                            Progress = message.Stage == "install" ? message.Percent : null,
                            Telemetry = null, NativeProgress = message,
                            PreparationStage = PreparationStage.Verify
                        });
                    }
                });
            // The route is journaled here and later decides whether a failure gets a network
            // diagnostic.
            var route = helperResult.NetworkRoute;
            JournalRoute(route);
            // The plan is passed to the child as a JSON string.
            var plan = System.Text.Json.JsonSerializer.Serialize(helperResult.Plan);
            // The digest is written as lowercase hex cut to 64 characters, which is 32 bytes; a
            // shorter digest would make the slice throw into the generic branch.
            var package = new
            {
                path = helperResult.HandoffPath,
                sha256 = Convert.ToHexString(helperResult.Sha256Bytes)[..64].ToLowerInvariant(),
                executable = helperResult.HandoffPath,
                arguments = (string[])["--silent", "--install-root", Constants.MachinePackageRoot]
            };
            // Written before launch, so a crash from here on leaves a waiting record naming the
            // package and hand-off; once the child starts, the record is replaced with one that
            // also carries its pid.
            Save(new
            {
                schemaVersion = 1, stage = "waiting", bootId = currentBootId, session = session,
                package = package,
                plan = helperResult.Plan,
                handoff = helperResult.Handoff,
                nativeSetup = new
                {
                    source = helperResult.Handoff.Origin,
                    route = route,
                    log = childLog
                }
            });

            // The child's arguments are built from the hand-off, the child log path and the route.
            var arguments = GoContract.ArgumentsForNativeHandoff(helperResult.Handoff, childLog, route);
            // Either condition stops the run before launch with an InvalidDataException, which is
            // handled in the generic branch.
            if (InstallerAuthority.ShouldUseExternalAuthority(
                TrustedLaunchProve.AuthenticodeOnly())
                || helperResult.Plan.Execution.Kind == Go.Kernel32Restart.ProcessKind.EmbeddedBootstrapper)
            {
                throw new InvalidDataException(ErrorCatalog.Message(DiagnosticCode.BrowserDownloadOOD));
            }

            // The manual-reset event signalled below is obtained from the
            // command a named event now announces; the running child still
            // signals the name it was given when it started.
            var (readyName, _) = GoContract.ParseNativeLaunch(arguments);
            // Created before the child starts; because it is manual-reset, a signal given at any
            // time while this handle is open is still visible to the WaitOne(0) check after exit.
            using var readyHandle = new EventWaitHandle(false, EventResetMode.ManualReset, readyName);
            // The child runs in the directory that holds the hand-off executable.
            var native = GoContract.StartInfo(helperResult.HandoffPath, plan, arguments, Path.GetDirectoryName(helperResult.HandoffPath));
            // The last point where Cancel still counts.
            EnterNative(cancel.Token);
            Process process;
            try
            {
                // A null process becomes an IOException with its own code.
                process = Process.Start(native) ?? throw new IOException("CSHARP_INSTALLER_START_FAILED");
            }
            catch (Win32Exception error) when (error.NativeErrorCode is
                5 or 1326 or 1330 or 5528)
            {
                // For the listed native error codes the launch is recorded as refused; the record
                // is best effort, so a journal write failure does not hide the launch error.
                try
                {
                    Save(new { schemaVersion = 1, stage = "failed", bootId = currentBootId, session = session, failure = "launch-refused", win32 = error.NativeErrorCode });
                }
                catch (Exception)
                {
                }
                // No child started, so Cancel is usable again until the run ends.
                lock (gate)
                {
                    nativeStarted = false;
                }
                // The child event records only the native error code and log path, since no
                // process exists.
                DiagnosticJournal.Write(new SetupChildEvent(null, error.NativeErrorCode, null, null, null, childLog));
                throw new IOException(ErrorCatalog.Message(DiagnosticCode.CSharpInstallerFailed), error);
            }

            // Sets nativeStarted again now that a process exists.
            EnterResumedNative();
            // This record holds the pid and creation ticks that ResumePending checks against a
            // live process, along with the package and hand-off it checks.
            Save(new
            {
                schemaVersion = 1, stage = "waiting", bootId = currentBootId, session = session,
                pid = process.Id,
                created = process.StartTime.ToUniversalTime().Ticks,
                package = package,
                handoff = helperResult.Handoff
            });
            Publish(new InstallSnapshot(InstallPhase.Preparation, "installerSetupVerifying", null,
                InstallOperation.None, null, 0, PreparationStage: PreparationStage.Verify));
            // The child is waited out without a token; Cancel is ignored from here on.
            await process.WaitForExitAsync();
            // Failure reporting is best effort and never changes the outcome.
            try
            {
                progressJournal.ReportFailure(helperResult.Plan, process.ExitCode);
            }
            catch (Exception)
            {
            }

            // Both restart codes schedule the restart through the plan and publish exit code 3010.
            if (process.ExitCode is 1641 or 3010)
            {
                // Scheduled before the record is saved.
                SetupRestartScheduler.Schedule(helperResult.Plan);
                Save(new { schemaVersion = 1, stage = "restart-required", bootId = currentBootId, session = session });
                Publish(new InstallSnapshot(InstallPhase.RestartRequired, "installerSetupRestartRequired",
                    null, InstallOperation.None, null, 3010,
                    PreparationStage: PreparationStage.Verify));
                return;
            }

            // A nonzero exit records a failure and is published directly as an Error rather than
            // thrown.
            if (process.ExitCode != 0)
            {
                try
                {
                    Save(new { schemaVersion = 1, stage = "failed", bootId = currentBootId, session = session, exit = process.ExitCode });
                }
                catch (Exception)
                {
                }
                // The key starts from the exit code and is replaced by an error code found in the
                // child log, if there is one.
                var diagnosticKey = DiagnosticCode.HelperExitFor((ManagedInstallExitCode)process.ExitCode);
                string? detail = null;
                // Reading and classifying the log is best effort; detail stays null when either
                // fails.
                try
                {
                    detail = ReadChildLog(childLog);
                    diagnosticKey = ManagedInstallError.FromLog(detail)?.Code.MessageKey ?? diagnosticKey;
                }
                catch (Exception)
                {
                }
                // Detail may be null here when the log could not be read.
                var publishedFailure = new DiagnosticChildFailure(detail!, diagnosticKey);
                // Only public routes get a network probe appended to the failure.
                if (route is ReleaseRouteContract.Public or ReleaseRouteContract.PublicPlate)
                {
                    publishedFailure = NetworkDiagnostic.Append(
                        publishedFailure,
                        await NetworkDiagnostic.ProbeAsync(CancellationToken.None));
                }
                // Without a detail the local setup exit code is used; otherwise the code is
                // derived from the child's exit code and the detail.
                var code = publishedFailure.Detail is null ? LocalMetadataPolicy.LocalSetupExitCode
                    : LocalMetadataPolicy.SetupExitCode(process.ExitCode, publishedFailure.Detail);
                // Records whether a route was known and whether the log was read.
                DiagnosticJournal.Write(new SetupChildEvent(
                    process.ExitCode, code, route is not null, null, childLog is not null && detail is not null, childLog));
                Publish(new InstallSnapshot(
                    InstallPhase.Error, diagnosticKey, null, InstallOperation.None,
                    publishedFailure.Detail, code));
                return;
            }

            // A zero exit without the ready signal is treated as a failure.
            if (!readyHandle.WaitOne(0))
            {
                throw new IOException("MAINTENANCE_READY_NOT_CONFIRMED: " + childLog);
            }

            // Switches the message to confirming while the read-back runs.
            Publish(Snapshot with { MessageKey = "installerSetupConfirmingOpened", Progress = null, NativeProgress = null });
            var health = await ReadBackWithConfirmation();
            if (!health.Registered || !health.Healthy || health.Error is not null)
            {
                throw new IOException("MAINTENANCE_READBACK_FAILED");
            }
            // The completed record is saved before the hand-off is signalled.
            Save(new { schemaVersion = 1, stage = "completed", bootId = currentBootId, session = session });
            // Only after the re-read above has answered, so a restarting
            // installer holds for a side that demonstrably came up.
            MaintenanceHandoff.Signal(setup.ReadyToken);
            // On an interactive run, reaching Success makes RunInteractive quit.
            Publish(new InstallSnapshot(InstallPhase.Success, "installerCompleted", null,
                InstallOperation.None, null, 0, PreparationStage: PreparationStage.Verify));
        }
        catch (Exception error) when (!settling && (error is OperationCanceledException || cancel.IsCancellationRequested))
        {
            // A run Cancel has stopped ends here whatever it then threw: a killed helper fails its exchange.
            // The session is settled as failed, so a retry starts afresh instead of finding it pending.
            try
            {
                // Marks the session failed (best effort), so the next run starts fresh instead of
                // finding a pending waiting record. This branch catches any exception thrown after
                // Cancel fired, not only OperationCanceledException.
                Save(new { schemaVersion = 1, stage = "failed", bootId = currentBootId, session = session, failure = "cancelled" });
            }
            catch (Exception)
            {
            }
            // Shown with the cancelled key and exit code 1602.
            Publish(new InstallSnapshot(InstallPhase.Error, "installerErrorSetupCancelled",
                null, InstallOperation.None, "SETUP_CANCELLED", 1602));
        }
        catch (Exception error)
        {
            // Every other failure is reduced to an error key and argument; a failure while
            // settling also lands here.
            var failure = DiagnosticCode.Failure(error, "INSTALLER_PREPARATION_FAILED");
            try
            {
                // Not saved while settling, so the earlier session's record stays as it was.
                if (!settling) { Save(new { schemaVersion = 1, stage = "failed", bootId = currentBootId, session = session, failure = failure.ErrorKey }); }
            }
            catch (Exception)
            {
            }
            // These keys are published as themselves, the earlier unfinished setup under its own
            // key; anything else is shown as the generic setup failure.
            var published = failure.ErrorKey switch
            {
                DiagnosticCode.BrowserDownloadOOD => DiagnosticCode.BrowserDownloadOOD,
                DiagnosticCode.RefusedHelperTrust => DiagnosticCode.RefusedHelperTrust,
                SetupFailurePresentation.PendingRestart => SetupFailurePresentation.PreviousUnfinishedKey,
                _ => SetupFailurePresentation.FailedKey,
            };
            // Only the pending-restart key maps to the previous-unfinished key; two keys are shown
            // as themselves and every other key as the generic failure.
            previousUnfinished = published == SetupFailurePresentation.PreviousUnfinishedKey;
            // The localized message is the text that classification and network detection work on.
            var message = DiagnosticCode.LocalizedSetupFailure(failure.ErrorKey, failure.ErrorArgument);
            // The two pass-through keys keep the exception message as detail; otherwise the
            // message is classified, and falls back to the message itself with the failure key.
            var detail = failure.ErrorKey is DiagnosticCode.BrowserDownloadOOD or DiagnosticCode.RefusedHelperTrust
                ? new DiagnosticChildFailure(error.Message, failure.ErrorKey, failure.ErrorArgument)
                : NativeFailureClassifier.ClassifyText(message, 0) is { } classified
                    ? new DiagnosticChildFailure(classified.Line, classified.Code) : new DiagnosticChildFailure(message, failure.ErrorKey);
            // A network probe is added when the channel came from a fallback or when the error
            // message names a network failure code.
            if (ChannelChoice is { WasFallback: true } || NativeAuthority.ReportsNetworkFailureCode(error.Message))
            {
                detail = await NetworkDiagnostic.ProbeAsync(detail, CancellationToken.None);
            }
            // The exit code is taken from the detail's event name, then from the error key, and is
            // 1 when neither gives one.
            Publish(new InstallSnapshot(InstallPhase.Error, published, null,
                InstallOperation.None, detail.SetupDiagnosticCode(), DiagnosticCode.ExitCodeFor(detail.EventName) ?? DiagnosticCode.ExitCodeFor(failure.ErrorKey) ?? 1));
        }
    }

    /// <summary>
    /// Returns the networkRoute property only when it is a JSON string; a missing property, null or
    /// a number gives null.
    /// </summary>
    internal static string? NetworkRoute(JsonElement message) =>
        message.TryGetProperty("networkRoute", out var route) && route.ValueKind == JsonValueKind.String
            ? route.GetString()
            : null;

    /// <summary>
    /// An empty or null route writes nothing.
    /// </summary>
    internal static void JournalRoute(string? route)
    {
        if (!string.IsNullOrEmpty(route))
        {
            DiagnosticJournal.Write(new SetupRouteEvent(route));
        }
    }

    /// <summary>
    /// Best-effort read of the child log. It returns null for a relative path, a missing file, a
    /// file over 16777216 bytes (16 MiB), or an IO or access error.
    /// </summary>
    private static string? ReadChildLog(string path)
    {
        try
        {
            if (!Path.IsPathFullyQualified(path) || !File.Exists(path))
            {
                return null;
            }
            if (new FileInfo(path).Length > 16777216L)
            {
                return null;
            }
            // Shared read, write and delete access lets the read proceed while another process
            // still has the log open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// One journal event per resume decision, pairing the recorded stage with the outcome.
    /// </summary>
    internal static void JournalResume(string stage, string outcome)
    {
        DiagnosticJournal.Write(new SetupResumeEvent(stage, outcome));
    }
}
