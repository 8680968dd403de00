/*
 * Translates the native installer's phases and the string states reported by native sessions,
 * backend operations, overall results, native observations and setup stages into one shared
 * CompositeChangeState scale. Unrecognized or null strings map to Unknown. Combine merges a native
 * and a backend state, keeping the native side in charge until it reaches NativeVerified and
 * letting the backend drive after that. Meet picks the less advanced of two states, and MessageKey
 * turns the result into a localization key. The stamp and projection records carry that outcome
 * together with its session and backend identifiers.
 */
using System.Runtime.CompilerServices;

namespace DallaRen.Installer;

/// <summary>Renderer-neutral state for a native plus backend change.</summary>
public readonly record struct CompositeChangeStamp(
    string SessionDigest,
    string BackendOperationId = "")
{
    /// <summary>
    /// Only the session digest decides emptiness; a stamp that has a backend operation id but no
    /// digest still counts as empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(SessionDigest);
}

public sealed record CompositeChangeProjection(
    CompositeChangeState State,
    string MessageKey,
    string? ErrorCode,
    bool NativeSettled,
    bool BackendReadback);

/// <summary>Maps the existing native and backend vocabularies without hiding the later owner.</summary>
public static class CompositeChangeVocabulary
{
    /// <summary>
    /// Cancelling and RollingBack still count as native execution because the native engine is
    /// still working; only Cancelled is final.
    /// </summary>
    public static CompositeChangeState FromNativePhase(InstallPhase phase) => phase switch
    {
        InstallPhase.Detecting or InstallPhase.Ready => CompositeChangeState.Reviewing,
        InstallPhase.Planning => CompositeChangeState.Preparing,
        InstallPhase.WaitingForExit or InstallPhase.Executing or
        InstallPhase.RollingBack or InstallPhase.Verifying or
        InstallPhase.ConfiguringMode or InstallPhase.Cancelling =>
            CompositeChangeState.NativeExecuting,
        InstallPhase.Completed => CompositeChangeState.NativeVerified,
        InstallPhase.RestartRequired => CompositeChangeState.RestartRequired,
        InstallPhase.Failed => CompositeChangeState.Failed,
        InstallPhase.Cancelled => CompositeChangeState.Cancelled,
        _ => CompositeChangeState.Unknown
    };

    /// <summary>
    /// Matching is exact and case-sensitive; a stopped device service counts as a failure, not as
    /// an unknown state.
    /// </summary>
    public static CompositeChangeState FromNativeSessionState(string? state) => state switch
    {
        "pending" => CompositeChangeState.Reviewing,
        "executing" => CompositeChangeState.NativeExecuting,
        "completed" => CompositeChangeState.NativeVerified,
        "failed" or "device-service-stopped" => CompositeChangeState.Failed,
        "restart-required" => CompositeChangeState.RestartRequired,
        _ => CompositeChangeState.Unknown
    };

    /// <summary>
    /// All paused, recovery, activation and reconnect states collapse into BackendWaiting, and
    /// "recovered" is treated the same as "completed".
    /// </summary>
    public static CompositeChangeState FromBackendOperation(string? state) => state switch
    {
        "prepared" or "queued" => CompositeChangeState.BackendSubmitted,
        "running" or "transferring" => CompositeChangeState.BackendExecuting,
        "transfer-paused" or "needs-recovery" or "needs-activation" or
        "waiting-for-reconnect" => CompositeChangeState.BackendWaiting,
        "completed" or "recovered" => CompositeChangeState.Completed,
        "failed" => CompositeChangeState.Failed,
        "cancelled" => CompositeChangeState.Cancelled,
        _ => CompositeChangeState.Unknown
    };

    /// <summary>
    /// "configuration-required" counts as Completed, so follow-up configuration never holds the
    /// composite state open.
    /// </summary>
    public static CompositeChangeState FromOverallState(string? state) => state switch
    {
        "completed" or "recovered" or "configuration-required" => CompositeChangeState.Completed,
        "in-progress" => CompositeChangeState.BackendExecuting,
        "needs-activation" or "needs-recovery" => CompositeChangeState.BackendWaiting,
        "failed" => CompositeChangeState.Failed,
        "cancelled" => CompositeChangeState.Cancelled,
        _ => CompositeChangeState.Unknown
    };

    /// <summary>
    /// An observation can only confirm the native step; any other value gives Unknown, never
    /// Failed.
    /// </summary>
    public static CompositeChangeState FromNativeObservation(string? state) =>
        state is "verified" or "not-required"
            ? CompositeChangeState.NativeVerified
            : CompositeChangeState.Unknown;

    public static CompositeChangeState FromSetupStage(string? stage) => stage switch
    {
        "starting" or "waiting" => CompositeChangeState.NativeExecuting,
        "completed" => CompositeChangeState.Completed,
        "failed" => CompositeChangeState.Failed,
        "restart-required" => CompositeChangeState.RestartRequired,
        _ => CompositeChangeState.Unknown
    };

    /// <summary>
    /// RestartRequired counts as terminal, while Unknown does not.
    /// </summary>
    public static bool IsTerminal(CompositeChangeState state) =>
        state is CompositeChangeState.Completed or CompositeChangeState.Failed or
            CompositeChangeState.Cancelled or CompositeChangeState.RestartRequired;

    /// <summary>
    /// True for every state at or past native verification, including completion; failure,
    /// cancellation, restart and Unknown are not settled.
    /// </summary>
    public static bool IsSettledNative(CompositeChangeState state) =>
        state is CompositeChangeState.NativeVerified or
            CompositeChangeState.BackendSubmitted or CompositeChangeState.BackendExecuting or
            CompositeChangeState.BackendWaiting or CompositeChangeState.Completed;

    /// <summary>Native timeout never proves network, backend, or helper failure.</summary>
    public static CompositeChangeState Combine(
        CompositeChangeState native,
        CompositeChangeState backend,
        bool nativeRequired = true)
    {
        // When the change needs no native step, the native side counts as verified so that the
        // backend alone decides the result.
        if (!nativeRequired) native = CompositeChangeState.NativeVerified;
        // Any native failure, cancellation, restart or Unknown overrides the backend; for example,
        // a native Failed with a backend Completed gives Failed.
        if (native is CompositeChangeState.Failed or CompositeChangeState.Cancelled or
            CompositeChangeState.RestartRequired or CompositeChangeState.Unknown)
            return native;
        // While the native side is still at Reviewing, Preparing or NativeExecuting, its state is
        // returned and the backend state is ignored.
        if (native != CompositeChangeState.NativeVerified)
            return native;
        // After native verification, a backend still reporting a pre-backend state is raised to
        // BackendSubmitted; for example, NativeVerified with a backend at Preparing gives
        // BackendSubmitted, while a backend Unknown or Failed passes through unchanged.
        return backend is CompositeChangeState.Reviewing or
            CompositeChangeState.Preparing or
            CompositeChangeState.NativeExecuting or
            CompositeChangeState.NativeVerified
            ? CompositeChangeState.BackendSubmitted
            : backend;
    }

    public static CompositeChangeState Meet(
        CompositeChangeState a,
        CompositeChangeState b)
    {
        // Unknown on either side always wins, so an unreadable input never looks like progress.
        if (a == CompositeChangeState.Unknown || b == CompositeChangeState.Unknown)
            return CompositeChangeState.Unknown;
        // Ties go to a. BackendExecuting and BackendWaiting share rank 5, and Failed, Cancelled
        // and RestartRequired fall to rank 6 like Completed, so Meet(Completed, Failed) returns
        // Completed while Meet(Failed, Completed) returns Failed.
        return Rank(a) <= Rank(b) ? a : b;
    }

    private static int Rank(CompositeChangeState state) => state switch
    {
        CompositeChangeState.Reviewing => 0,
        CompositeChangeState.Preparing => 1,
        CompositeChangeState.NativeExecuting => 2,
        CompositeChangeState.NativeVerified => 3,
        CompositeChangeState.BackendSubmitted => 4,
        CompositeChangeState.BackendExecuting or
        CompositeChangeState.BackendWaiting => 5,
        CompositeChangeState.Completed => 6,
        _ => 6
    };

    /// <summary>
    /// NativeVerified and BackendSubmitted share one branch whose key depends on nativeRequired.
    /// Completed switches to a pending key when the backend result has not been read back.
    /// Cancelled reuses a workflow key instead of a composite one.
    /// </summary>
    public static string MessageKey(
        CompositeChangeState state,
        bool nativeRequired = true,
        bool backendReadback = true) =>
        state switch
        {
            CompositeChangeState.Reviewing => "installerCompositeStateReviewing",
            CompositeChangeState.Preparing => "installerCompositeStatePreparing",
            CompositeChangeState.NativeExecuting => "installerCompositeStateNativeRunning",
            CompositeChangeState.NativeVerified or CompositeChangeState.BackendSubmitted =>
                nativeRequired ?
                    "installerCompositeStateNativeVerified" :
                    "installerCompositeStateBackendSubmitted",
            CompositeChangeState.BackendExecuting => "installerCompositeStateBackendRunning",
            CompositeChangeState.BackendWaiting => "installerCompositeStateBackendWaiting",
            CompositeChangeState.Completed =>
                backendReadback ?
                    "installerCompositeStateCompleted" :
                    "installerCompositeStateCompletedPending",
            CompositeChangeState.Failed => "installerCompositeStateFailed",
            CompositeChangeState.Cancelled => "installerWorkflowTaskCancelled",
            CompositeChangeState.RestartRequired => "installerCompositeStateRestartRequired",
            _ => "installerCompositeStateUnknown"
        };
}
