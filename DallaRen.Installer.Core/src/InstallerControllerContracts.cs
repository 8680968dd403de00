/*
 * Defines the contract between native installer pages and a controller, plus the pure policy
 * decisions both rely on. Pages render the immutable InstallSnapshot values raised through Changed
 * and drive setup by calling Detect, SetOptions, Start, Cancel or Quit. Many interface members
 * have default bodies that report Unsupported, echo Version or fall back to a core member, so a
 * minimal controller only implements the core set. InstallerPolicy holds stateless rules: which
 * phases count as busy, how a final status maps to a phase and exit code, which operation to
 * offer, the default folder, and validation of arguments and options.
 */
namespace DallaRen.Installer;

/// <summary>Immutable snapshot rendered by every native page.</summary>
public sealed record InstallSnapshot(
    InstallPhase Phase,
    string MessageKey,
    int? Progress = null,
    InstallOperation Operation = InstallOperation.Install,
    string? Detail = null,
    int ExitCode = 0,
    bool Installed = false,
    bool Downgrade = false,
                    bool CanRequestExit = false,
                    ProgressSample? Telemetry = null,
        PreparationStage? PreparationStage = null,
        SetupProgressMessage? NativeProgress = null,
        NativeWorkflowStamp Workflow = default,
        long Sequence = 0,
        string? ErrorCode = null,
        ReleaseTier Tier = ReleaseTier.Official,
        // Setup's welcome says whether the maintenance tool is already installed.
        bool ManagedInstallPresent = false);

public interface IInstallerController
{
    event Action<InstallSnapshot> Changed;
    event Action? CloseRequested;

    InstallSnapshot Snapshot { get; }
    InstallOptions Options { get; }
    string Version { get; }
    string LogPath { get; }
    void AttachWindow(nint handle);
    void Detect();
    void SetOptions(InstallOptions options);
    void Start(InstallOperation operation);
    /// <summary>Present the normal cancel/close/continue choice and continue setup after safe exit.</summary>
    Task RequestExitAndContinue();
    /// <summary>Run safe-continue verification synchronously after no device process remains.</summary>
    void RetryAfterExit();
    void Cancel();
    /// <summary>Close the native installer without changing the last confirmed install result.</summary>
    void Quit();
    void LaunchApp();
    /// <summary>
    /// These defaults let a controller without separate package metadata report Version as its
    /// revision and every component version, a "full-native" delivery, an unknown build identity,
    /// and no startup action, update source or launched process.
    /// </summary>
    string PackageRevision => Version;
    string DeliveryType => "full-native";
    string ComponentVersion(string id) => Version;
    BuildIdentity BuildIdentity => BuildIdentity.Unknown;
    bool HasStartupAction => false;
    InstallOperation? StartupOperation => null;
    bool HasNativeUpdateSource => false;
    bool UpdateIsCurrent => false;
    bool CanCheckClientUpdate => false;
    int LaunchedProcessId => 0;
    /// <summary>
    /// The range test relies on the declared order of InstallPhase values: every phase from
    /// Stopping through SafeContinueWaiting, plus RollingBack, blocks cancel.
    /// </summary>
    bool CanCancel => Snapshot.Phase is not InstallPhase.RollingBack and not (>= InstallPhase.Stopping and <= InstallPhase.SafeContinueWaiting);
    /// <summary>
    /// Controllers without a separate review detection fall back to plain detection.
    /// </summary>
    void DetectForReview() => Detect();
    NativeWorkflowSession? NativeWorkflow => null;
    /// <summary>
    /// The review workflow answers Unsupported by default, so callers must check the result rather
    /// than assume the step ran.
    /// </summary>
    NativeCommandResult BeginReview(NativeReviewRequest request) => NativeCommandResult.Unsupported;
    NativeCommandResult UpdateReview(InstallOptions options) => NativeCommandResult.Unsupported;
    NativeCommandResult SubmitReview(NativeWorkflowStamp review) => NativeCommandResult.Unsupported;
    NativeCommandResult RetryReview() => NativeCommandResult.Unsupported;
    /// <summary>Run the signed new-device or recovery flow for this installation.</summary>
    Task<NativeCommandResult> ConfigureDeviceMode(bool recover, string? configPath, string? stateDirectory) =>
        Task.FromResult(NativeCommandResult.Unsupported);
    /// <summary>Start the configuration-owned free device service without creating devices.</summary>
    Task<NativeCommandResult> StartDeviceService() =>
        Task.FromResult(NativeCommandResult.Unsupported);
    /// <summary>Closing windows await this; a controller that can wait for the stop overrides it.</summary>
    Task CancelAsync() { Cancel(); return Task.CompletedTask; }
    /// <summary>Answers the snapshot to render in the new language; unchanged where nothing is localized.</summary>
    Task<InstallSnapshot> SetDisplayLanguageAsync(string language) => Task.FromResult(Snapshot);
}

public static class InstallerPolicy
{
    /// <summary>
    /// Stopping and SafeContinueWaiting are not listed, so they do not count as busy even though
    /// CanCancel refuses them.
    /// </summary>
    public static bool IsBusy(InstallPhase phase) => phase is InstallPhase.Detecting or InstallPhase.Planning or InstallPhase.Executing or
        InstallPhase.RollingBack or InstallPhase.Verifying or InstallPhase.ConfiguringMode or InstallPhase.Cancelling;

    /// <summary>
    /// A non-negative status is success. A negative one is reduced to its low 16 bits, so status
    /// 0x80070642 masks to 0x0642 = 1602 and yields Cancelled, as does any failure when cancelled
    /// is set.
    /// </summary>
    public static InstallPhase Completion(int status, bool cancelled, bool restart) =>
        status >= 0 ? restart ? InstallPhase.RestartRequired : InstallPhase.Completed
        : cancelled || (status & 0xffff) == 1602 ? InstallPhase.Cancelled : InstallPhase.Failed;

    /// <summary>
    /// Mirrors Completion: success gives 0, or 3010 when a restart is needed; a cancel gives 1602;
    /// any other failure gives the low 16 bits, so 0x80070005 exits with 5.
    /// </summary>
    public static int ExitCode(int status, bool cancelled, bool restart) =>
        status >= 0 ? restart ? 3010 : 0 : cancelled || (status & 0xffff) == 1602 ? 1602 : status & 0xffff;

    public static InstallOperation DefaultOperation(string current, string? installed) =>
        installed is null ? InstallOperation.Install
        : ComparableVersion(current) > ComparableVersion(installed) ? InstallOperation.Upgrade : InstallOperation.Repair;

    public static bool IsDowngrade(string current, string? installed) =>
        installed is not null && ComparableVersion(current) < ComparableVersion(installed);

    // Only the major, minor and build components take part in comparison, so a
    // package that differs only in its revision component remains a repair.
    static Version ComparableVersion(string value)
    {
        Version parsed = Version.Parse(value);
        // Build is -1 for a two-part string such as "1.2", and the three-argument Version
        // constructor rejects negatives, so clamping to 0 makes "1.2" equal to "1.2.0". An
        // unparsable string throws from Version.Parse.
        return new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
    }

    /// <summary>
    /// Any tag beginning with "zh" in any case maps to zh-CN, including "zh-TW"; everything else,
    /// such as "fr", maps to en-US.
    /// </summary>
    public static string NormalizeLanguage(string value) =>
        value.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en-US";

    /// <summary>
    /// D: is used only when it is a fixed drive that is ready; otherwise the folder goes under
    /// Program Files.
    /// </summary>
    public static string DefaultInstallFolder() =>
        DefaultInstallFolder(FixedDrive("D:\\"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

    public static string DefaultInstallFolder(bool fixedDriveD, string programFiles) =>
        fixedDriveD ? @"D:\Program Files\DallaRen" : Path.Combine(programFiles, "DallaRen");

    static bool FixedDrive(string root)
    {
        try
        {
            // DriveInfo and its properties can throw for an unusable root; those exceptions are
            // treated as "not a fixed drive".
            var drive = new DriveInfo(root);
            return drive.DriveType == DriveType.Fixed && drive.IsReady;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Switch prefixes and case are ignored, so "--LOG" and "/log" both match "log". That switch
    /// consumes the next item as its value, so ["-quiet", "/log", "x.txt"] is accepted while a
    /// trailing "/log" counts as unknown. An empty list is accepted.
    /// </summary>
    public static bool HasUnknownArguments(IEnumerable<string> arguments)
    {
        string[] items = [.. arguments];
        for (int index = 0; index < items.Length; index++)
        {
            string item = items[index].TrimStart('-', '/').ToLowerInvariant();
            if (item == "log") { if (++index >= items.Length) return true; }
            else if (item is not ("quiet" or "passive" or "install" or "repair" or "uninstall" or "norestart" or "help" or "?")) return true;
        }
        return false;
    }

    public static void Validate(InstallOptions options)
    {
        // Runtime mode must be exactly "service" or "session", and a device service in session
        // mode is only allowed together with the client. Each failure throws an ArgumentException
        // whose message is a localization key.
        if ((options.DeviceRuntimeMode is not "service" and not "session") ||
            (options.DeviceService && options.DeviceRuntimeMode == "session" && !options.Client))
        {
            throw new ArgumentException("installerEditorModeHint");
        }
        if (options.Language is not ("zh-CN" or "en-US")) throw new ArgumentException("installerInvalidLanguage");
        string folder = options.InstallFolder;
        // Rejects blank, relative and UNC-style paths, invalid path characters, quotes, and a bare
        // drive root: for "C:\" both the full path and the root trim to "C:", so it fails.
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder) ||
            folder.StartsWith("\\\\", StringComparison.Ordinal) || folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
            folder.Contains('"') ||
            Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)
                .Equals(Path.GetPathRoot(folder)?.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("installerInvalidPath");
        }
        // Invalid path characters do not cover characters such as ':' or '?' inside a name, so
        // each segment after the root is checked against the file-name set. "C:\a:b" fails on the
        // segment "a:b".
        if (folder[(Path.GetPathRoot(folder)!.Length)..].Split(['\\', '/']).Any(segment => segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
        {
            throw new ArgumentException("installerInvalidPath");
        }
    }
}
