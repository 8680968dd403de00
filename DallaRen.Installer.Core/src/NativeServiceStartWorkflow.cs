/*
 * Starts the installed device service through a supplied delegate inside a workflow session and
 * confirms the result by repeated readbacks. Run reads the installation, opens a review, and if
 * the service is not in a startable state publishes the observed outcome right away; otherwise it
 * publishes Ready, begins an attempt, runs the preflight, calls start, lets the service settle,
 * waits the Stability interval and reads again. Success needs Completed to hold on the final
 * readback after that wait. On failure it assembles a multi-line detail from the service state,
 * the start code, an optional explanation and the Smart App Control state, and classifies it as
 * blocked by application control or as a plain start failure.
 */
using System;
using System.Threading.Tasks;

namespace DallaRen.Installer
{
    public static class NativeServiceStartWorkflow
    {
        public const string FailedKey = "installerNativeDeviceStartTitle";
        /// <summary>
        /// Builds a Failed snapshot with exit code 1603; a blank detail falls back to the code, so
        /// the detail text is never empty.
        /// </summary>
        static InstallSnapshot Failure(string key, string code, string? detail = null) => new(
            InstallPhase.Failed, key, null, InstallOperation.Install,
            string.IsNullOrWhiteSpace(detail) ? code : detail, 1603, false, false, false,
            null, null, null, default, 0, code);
        public const string StartingKey = "installerNativeServiceStarting";
        public const string StartedKey = "installerNativeServiceStarted";
        public const string HelperUnavailable = "SERVICE_START_HELPER_UNAVAILABLE";
        public const string NotRequested = "DEVICE_SERVICE_START_NOT_REQUESTED";
        public const string NotRequestedKey = "installerNativeDeviceStartNotRequestedTitle";
        /// <summary>
        /// Startable only with a clean readback, an installed service in "service" runtime mode,
        /// and state "stopped" or "starting".
        /// </summary>
        public static bool CanStart(NativeInstallationSnapshot actual) =>
            actual.ErrorCode.Length == 0 && actual.DeviceService.Installed
            && actual.DeviceService.RuntimeMode == "service"
            && actual.DeviceService.RuntimeState is "stopped" or "starting";
        /// <summary>
        /// Busy maps to the editor-locked key; every other non-Accepted result maps to the
        /// state-changed key.
        /// </summary>
        public static string? InputErrorKey(NativeCommandResult result) => result switch
        {
            NativeCommandResult.Accepted => null,
            NativeCommandResult.Busy => "installerEditorLocked",
            _ => "installerNativeStateChanged"
        };

        public static async Task<NativeCommandResult> Run(
            NativeWorkflowSession session,
            InstallOptions options,
            Func<NativeInstallationSnapshot> inspect,
            Func<DevicePreflightResult> preflight,
            Func<Action<string>, Task<NativeServiceStartResult>> start,
            Func<DateTimeOffset, Task<string?>>? explain = null,
            Func<TimeSpan, Task>? delay = null,
            Func<string>? smartAppControl = null)
        {
            // Both defaults can be replaced so the waits and the Smart App Control read can be
            // substituted.
            delay ??= Task.Delay;
            smartAppControl ??= ApplicationControl.ReadStateLine;
            var stamp = new NativeWorkflowStamp();
            try
            {
                NativeInstallationSnapshot actual = await Task.Run(inspect).ConfigureAwait(true);
                NativeCommandResult review = session.BeginReview(new NativeReviewRequest(
                    InstallOperation.Modify,
                    options,
                    NativeWorkflowSession.InstallationIdentity(actual)));
                if (review != NativeCommandResult.Accepted) return review;
                stamp = session.Stamp;
                // When the service cannot be started, an error-free readback already in "running"
                // is published as started; every other case is a readback mismatch.
                if (!CanStart(actual))
                {
                    session.Publish(stamp, actual.ErrorCode.Length == 0 &&
                        actual.DeviceService.RuntimeState == "running"
                        ? new(InstallPhase.Completed, StartedKey, 100,
                            InstallOperation.Install, null, 0, false, false, false, null, null,
                            null, default, 0, null)
                        : Failure("installerNativeResultUnconfirmed",
                            "NATIVE_READBACK_MISMATCH"));
                    return NativeCommandResult.Accepted;
                }
                session.Publish(stamp, new InstallSnapshot(InstallPhase.Ready, "installerReady",
                    null, InstallOperation.Install));
                NativeCommandResult begin = session.BeginAttempt(stamp, out NativeReview started);
                if (begin != NativeCommandResult.Accepted) return begin;
                stamp = started.Stamp;
                session.Publish(stamp, new InstallSnapshot(InstallPhase.Verifying, StartingKey,
                    null, InstallOperation.Install));
                // The preflight runs after the attempt begins, so a blocking result is published
                // under the attempt stamp with detail of the form code, newline, preflight detail.
                DevicePreflightResult preflightResult = await Task.Run(preflight).ConfigureAwait(true);
                if (preflightResult.Blocks)
                {
                    session.Publish(stamp, Failure(
                        DeviceServicePreflight.TitleKey(preflightResult.Code),
                        preflightResult.Code,
                        preflightResult.Code + "\n" + preflightResult.Detail));
                    return NativeCommandResult.Accepted;
                }
                // Captured just before the start request and handed to explain, which is called
                // only when the start is not confirmed.
                DateTimeOffset startedAt = DateTimeOffset.Now;
                NativeServiceStartResult startResult = await start(key =>
                    session.Publish(stamp, session.Snapshot with { MessageKey = key })).ConfigureAwait(true);
                actual = await Task.Run(inspect).ConfigureAwait(true);
                // The first readback may catch the service mid-transition; SettleService continues
                // from it using the same inspect and delay.
                actual = await NativeCompletionPolicy.SettleService(inspect, actual, delay).ConfigureAwait(true);
                // A service that reaches "running" must still be running after the two-second
                // Stability wait: one that stops inside that window fails the final readback
                // below.
                if (
                    Completed(actual)) await delay(Stability).ConfigureAwait(true);
                if (Completed(actual))
                {
                    actual = await Task.Run(inspect).ConfigureAwait(true);
                }
                if (Completed(actual))
                {
                    session.Publish(stamp, new(InstallPhase.Completed, StartedKey, 100,
                        InstallOperation.Install, null, 0, false, false, false, null, null,
                        null, default, 0, null));
                    return NativeCommandResult.Accepted;
                }
                string? detail = explain == null ? null : await explain(startedAt).ConfigureAwait(true);
                // Blocked is decided from the start delegate's own rejection code; the explanation
                // text can also force the blocked code below.
                bool blocked = !startResult.Accepted
                    && ApplicationControl.IsBlockedStart(startResult.Code);
                // A missing start helper is reported as "start not requested" rather than a failed
                // start, with a three-line detail: code, service state, helper code.
                if (!startResult.Accepted && startResult.Code == HelperUnavailable)
                {
                    session.Publish(stamp,
                        Failure(NotRequestedKey, NotRequested, string.Join(
                            "\n", NotRequested,
                            "service state: " + actual.DeviceService.RuntimeState,
                            "start: " + HelperUnavailable)));
                    return NativeCommandResult.Accepted;
                }
                string code = blocked || detail?.StartsWith(
                    "DEVICE_SERVICE_BLOCKED_BY_APP_CONTROL",
                    StringComparison.Ordinal) == true
                    ? "DEVICE_SERVICE_BLOCKED_BY_APP_CONTROL"
                    : "DEVICE_SERVICE_START_FAILED";
                var lines = new System.Collections.Generic.List<string>
                {
                    code,
                    "service state: " + actual.DeviceService.RuntimeState
                };
                if (!startResult.Accepted && startResult.Code.Length > 0) lines.Add(
                    "start: " + startResult.Code);
                if (detail is { Length: > 0 }) lines.Add(detail);
                // The Smart App Control state line is appended only for the blocked code, and only
                // when the explanation does not already contain a line with the StateLine prefix.
                if (code == "DEVICE_SERVICE_BLOCKED_BY_APP_CONTROL"
                    && detail?.Contains(ApplicationControl.StateLine(""), StringComparison.Ordinal) != true)
                    lines.Add(await Task.Run(smartAppControl).ConfigureAwait(true));
                session.Publish(stamp, Failure(
                    code == "DEVICE_SERVICE_BLOCKED_BY_APP_CONTROL"
                        ? ApplicationControl.TitleKey(code) : FailedKey,
                    code,
                    string.Join("\n", lines)));
                return NativeCommandResult.Accepted;
            }
            catch
            {
                // After the review was accepted any exception is published as a generic start
                // failure and returns Accepted; before that, StaleGeneration is returned and
                // nothing is published.
                if (!stamp.IsEmpty) session.Publish(stamp,
                    Failure(FailedKey, "DEVICE_SERVICE_START_FAILED"));
                return stamp.IsEmpty ? NativeCommandResult.StaleGeneration : NativeCommandResult.Accepted;
            }
        }
        /// <summary>
        /// Interval the service must stay running before success is published.
        /// </summary>
        public static readonly TimeSpan Stability = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Stricter than the not-startable path in Run, which accepts any error-free "running"
        /// readback without checking the mode.
        /// </summary>
        static bool Completed(NativeInstallationSnapshot value) => value.ErrorCode.Length == 0 &&
            value.DeviceService.Installed && value.DeviceService.RuntimeMode == "service"
            && value.DeviceService.RuntimeState == "running";
    }
}
