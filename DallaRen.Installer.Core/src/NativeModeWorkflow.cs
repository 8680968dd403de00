/*
 * Runs a stand-alone device runtime-mode change inside a workflow session and reports the outcome
 * only through published snapshots. Run reads the installation, opens a review, publishes Ready,
 * turns the review into an attempt, calls the configure delegate, reads the installation again and
 * publishes Completed or Failed. The stamp is replaced after each accepted session step, so every
 * publish carries the identity of the current review or attempt. FailureCode and FailureKey turn a
 * configure result code and a fresh readback into the published code and message key;
 * NativeWorkflowCompletion reuses them for the same decision.
 */
using System;
using System.Threading.Tasks;

namespace DallaRen.Installer
{
    public static class NativeModeWorkflow
    {
        public const string RolledBack = "NATIVE_MODE_ROLLED_BACK";
        public const string HelperUnavailable = "NATIVE_MODE_HELPER_UNAVAILABLE";

        /// <summary>
        /// A readback still in the "switching" state beats any result code: RolledBack with a
        /// switching service yields NATIVE_MODE_RECOVERY_REQUIRED. Otherwise only the two constants
        /// pass through, and every other code collapses to NATIVE_MODE_CONFIGURATION_FAILED.
        /// </summary>
        public static string FailureCode(string resultCode, NativeInstallationSnapshot actual) =>
            actual.DeviceService.RuntimeState == "switching"
                ? "NATIVE_MODE_RECOVERY_REQUIRED"
                : resultCode == HelperUnavailable || resultCode == RolledBack
                    ? resultCode
                    : "NATIVE_MODE_CONFIGURATION_FAILED";

        /// <summary>
        /// Built on FailureCode, so the published message key always agrees with the published
        /// code.
        /// </summary>
        public static string FailureKey(string resultCode, NativeInstallationSnapshot actual) =>
            FailureCode(resultCode, actual) switch
            {
                HelperUnavailable => "installerEditorModeHelperUnavailable",
                RolledBack => "installerEditorModeRolledBack",
                "NATIVE_MODE_RECOVERY_REQUIRED" => "installerEditorModeRecoveryRequired",
                _ => "installerEditorModeFailed"
            };

        /// <summary>
        /// Returns the session's own result when the review or the attempt is refused; once a
        /// review is accepted it returns Accepted, and success or failure is visible only in the
        /// published snapshot.
        /// </summary>
        public static async Task<NativeCommandResult> Run(
            NativeWorkflowSession session,
            InstallOptions options,
            bool recover,
            Func<NativeInstallationSnapshot> inspect,
            Func<Action<string>, Task<NativeModeConfigurationResult>> configure)
        {
            // Stays empty until BeginReview accepts; the catch block uses that to decide whether a
            // failure can be published at all.
            var stamp = new NativeWorkflowStamp();
            try
            {
                // The inspection runs on the thread pool, and ConfigureAwait(true) resumes on the
                // captured context before the session is touched.
                NativeInstallationSnapshot actual = await Task.Run(inspect).ConfigureAwait(true);
                NativeCommandResult review = session.BeginReview(new NativeReviewRequest(
                    InstallOperation.Modify,
                    options,
                    NativeWorkflowSession.InstallationIdentity(actual)));
                if (review != NativeCommandResult.Accepted)
                {
                    return review;
                }
                stamp = session.Stamp;
                // A readback error or a missing device service ends the workflow before any
                // attempt starts, reported as a readback mismatch.
                if (actual.ErrorCode.Length != 0 || !actual.DeviceService.Installed)
                {
                    session.Publish(
                        stamp,
                        new InstallSnapshot(
                            InstallPhase.Failed,
                            "installerNativeResultUnconfirmed",
                            null,
                            InstallOperation.Install,
                            null,
                            0,
                            false,
                            false,
                            false,
                            null,
                            null,
                            null,
                            default,
                            0,
                            "NATIVE_READBACK_MISMATCH"));
                    return NativeCommandResult.Accepted;
                }
                session.Publish(stamp, new InstallSnapshot(
                    InstallPhase.Ready,
                    "installerReady",
                    null,
                    InstallOperation.Install));
                // Promotes the review to an attempt; the attempt's stamp replaces the review stamp
                // for all later publishes.
                NativeCommandResult begin = session.BeginAttempt(stamp, out NativeReview activeReview);
                if (begin != NativeCommandResult.Accepted)
                {
                    return begin;
                }
                stamp = activeReview.Stamp;
                session.Publish(
                    stamp,
                    new InstallSnapshot(
                        InstallPhase.ConfiguringMode,
                        "installerModeWaitingSession",
                        null,
                        InstallOperation.Install));
                // Progress keys from configure republish the current snapshot with only MessageKey
                // changed, under the attempt stamp.
                NativeModeConfigurationResult configured = await configure(
                    key => session.Publish(stamp, session.Snapshot with { MessageKey = key })).ConfigureAwait(true);
                // The delegate's own Completed flag is not enough: success is judged against a
                // second, fresh readback.
                actual = await Task.Run(inspect).ConfigureAwait(true);
                // With recover set, any settled mode counts as healthy; otherwise the resulting
                // mode must equal the requested DeviceRuntimeMode.
                bool healthy = configured.Completed
                    && actual.ErrorCode.Length == 0
                    && actual.DeviceService.Installed
                    && actual.DeviceService.RuntimeState != "switching"
                    && (recover || actual.DeviceService.RuntimeMode == options.DeviceRuntimeMode);
                session.Publish(stamp, new InstallSnapshot(
                    healthy ? InstallPhase.Completed : InstallPhase.Failed,
                    healthy ? "installerModeCompleted" : FailureKey(configured.Code, actual),
                    null,
                    InstallOperation.Install,
                    configured.Detail,
                    healthy ? 0 : 1603,
                    false,
                    false,
                    false,
                    null,
                    null,
                    null,
                    default,
                    0,
                    healthy ? null : FailureCode(configured.Code, actual)));
                return NativeCommandResult.Accepted;
            }
            catch
            {
                // An exception after the review was accepted is published as a generic
                // configuration failure and returns Accepted; before that point nothing is
                // published and StaleGeneration is returned.
                if (!stamp.IsEmpty)
                {
                    session.Publish(stamp, new InstallSnapshot(
                        InstallPhase.Failed,
                        "installerEditorModeFailed",
                        null,
                        InstallOperation.Install,
                        null,
                        1603,
                        false,
                        false,
                        false,
                        null,
                        null,
                        null,
                        default,
                        0,
                        "NATIVE_MODE_CONFIGURATION_FAILED"));
                }
                return stamp.IsEmpty ? NativeCommandResult.StaleGeneration : NativeCommandResult.Accepted;
            }
        }
    }
}
