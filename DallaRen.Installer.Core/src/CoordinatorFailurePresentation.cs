/*
 * Turns coordinator failure codes into what the installer shows for them: whether the safe message
 * is appended, the help text, the title and help resource keys, a severity, and a few yes/no
 * classifications. Each method is a pure function of its arguments, with no shared state, so
 * callers can use them in any order. Keys returns resource keys rather than text, while HelpText
 * resolves keys through the caller's text lookup. Several code families are handled elsewhere and
 * checked here: ApplicationControl, DeviceServicePreflight, PreflightPresentation,
 * UsabilityPresentation, UpdateChannelPolicy and MaintenancePresentation.
 */
using System;
using System.Linq;
namespace DallaRen.Installer;
public static class CoordinatorFailurePresentation
{
  /// <summary>
  /// Decides whether DetailText may append the safe message to the code; for any code not matched
  /// here, only the bare code is shown. Matching mixes exact codes, the LICENSE_PLATFORM_ and
  /// LICENSE_RELAY_ prefixes, and the code families judged by ApplicationControl,
  /// IsModuleNotRunning, DeviceServicePreflight and PreflightPresentation.
  /// </summary>
  public static bool ShowsDetail(string code)
  {
    // The terms are joined by short-circuit OR, so the first true term ends the check; the order
    // of the groups changes only which helper gets consulted, not the answer.
    return code is "WINDOWS_PLATFORM_PREPARATION_FAILED" or "LICENSE_ACTIVATION_FAILED" or
        "NATIVE_INSTALL_FAILED" or "NATIVE_INSTALL_UNCONFIRMED" or
        "NATIVE_DEVICE_MODE_CHANGED" or "NATIVE_READBACK_MISMATCH" or
        "TOOL_UPDATE_START_FAILED" or "NATIVE_DEVICE_INSTANCE_CHANGED" or
        "TOOL_UPDATE_FAILED" ||
      code is "NATIVE_FILES_IN_USE" or "DEVICE_SERVICE_START_FAILED" or
        "DEVICE_SERVICE_START_NOT_REQUESTED" or "NATIVE_INSTALLER_BUSY" or
        "NATIVE_CLIENT_RUNNING" or "NATIVE_INSTALL_CANCELLED" or
        "DEVICE_DATA_NOT_PROTECTED" or "HOST_PORT_IN_USE" or
        "HOST_PORT_OTHER_ACCOUNT" ||
      ApplicationControl.IsCode(code) || IsModuleNotRunning(code) ||
      DeviceServicePreflight.IsCode(code) ||
      code.StartsWith("LICENSE_PLATFORM_", StringComparison.Ordinal) ||
      code.StartsWith("LICENSE_RELAY_", StringComparison.Ordinal) ||
      code == "WSL_SERVICE_FAILED" ||
      PreflightPresentation.ShowsDetail(code) ||
      code == "NO_COMPATIBLE_RELEASE" ||
      code == "COMPOSITE_PREPARATION_INCOMPLETE";
  }

  /// <summary>
  /// Builds help text; only INSTALLED_DEPENDENT_BLOCKS_REMOVAL gets its own handling, and every
  /// other code, or a dependents message that names no known module, goes to
  /// PreflightPresentation.Help with the same arguments.
  /// </summary>
  public static string HelpText(string code, string safeMessage, Func<string, string> text)
  {
    // The null check guards the Split call below; a null message for this code skips straight to
    // the generic help.
    if (code == "INSTALLED_DEPENDENT_BLOCKS_REMOVAL" &&
      safeMessage is not null)
    {
      // The message is split into tokens on spaces, colons, commas, tabs and line breaks, and
      // empty tokens are dropped. So "INSTALLED_DEPENDENT_BLOCKS_REMOVAL: a,, b" yields three
      // tokens, and only those equal to a module id matter.
      var ids = safeMessage.Split(
        [' ', ':', ',', '\n', '\r', '\t'],
        StringSplitOptions.RemoveEmptyEntries);
      // Labels come out in the order of MaintenancePresentation.Modules, not the order in the
      // message, and a module listed twice appears once, because the loop runs over the modules
      // rather than the tokens. Ids are compared case-sensitively, so "A" does not match "a".
      var labels = MaintenancePresentation.Modules
        .Where(m => ids.Contains(m.Id, StringComparer.Ordinal))
        .Select(m => text(m.LabelKey))
        .ToArray();
      // When no token names a known module, the method falls back to generic help instead of
      // filling the template with an empty list.
      if (labels.Length != 0)
      {
        // The localized template must contain the literal {modules} placeholder; with labels
        // "Alpha" and "Beta" it becomes "Alpha, Beta". A template without the placeholder comes
        // back unchanged.
        return text("installerRemovalDependentsHelp").Replace(
          "{modules}",
          string.Join(", ", labels),
          StringComparison.Ordinal);
      }
    }

    return PreflightPresentation.Help(code, safeMessage, text);
  }

  /// <summary>
  /// Produces the detail text: the code alone, or the code, a newline and the cleaned safe message.
  /// Leading copies of the code that the message repeats are stripped so the code is not shown
  /// twice.
  /// </summary>
  public static string DetailText(string code, string safeMessage)
  {
    // A code without detail, or a message that is null, empty or only whitespace, gives the bare
    // code.
    if (!ShowsDetail(code) || string.IsNullOrWhiteSpace(safeMessage))
    {
      return code;
    }

    // CRLF is turned into LF first so the newline check below catches "CODE\r\n…", and the outer
    // whitespace is trimmed so a copy of the code at the start is found.
    var normalized = safeMessage.Replace("\r\n", "\n").Trim();
    // A prefix is stripped only when the code stands alone at the start, followed by the end of
    // the string, a newline or a colon. For code "HOST_PORT_IN_USE", the message
    // "HOST_PORT_IN_USE_EXTRA" stays whole. The length test runs first, so the index check never
    // reads past the end.
    while (normalized.StartsWith(code, StringComparison.Ordinal) &&
      (normalized.Length == code.Length ||
       normalized[code.Length] == '\n' ||
       normalized[code.Length] == ':'))
    {
      // Each pass drops the code, then every leading colon, then whitespace. Tracing
      // "HOST_PORT_IN_USE: HOST_PORT_IN_USE\nport busy": the first pass leaves
      // "HOST_PORT_IN_USE\nport busy", the second leaves "port busy", and the result is
      // "HOST_PORT_IN_USE\nport busy".
      normalized = normalized[code.Length..].TrimStart(':').TrimStart();
    }

    // If stripping used up the whole message, for example a message that was just
    // "HOST_PORT_IN_USE:", only the code is returned, with no trailing newline.
    return normalized.Length == 0 ? code : code + "\n" + normalized;
  }

  /// <summary>
  /// For ApplicationControl codes the help key is chosen from the detail instead of the code. Every
  /// other code goes to the single-argument Keys, which handles ApplicationControl codes with a
  /// null detail.
  /// </summary>
  public static (string Title, string Help)? Keys(string code, string? detail)
  {
    return ApplicationControl.IsCode(code)
      ? (ApplicationControl.TitleKey(code), ApplicationControl.HelpKey(detail))
      : Keys(code);
  }

  /// <summary>
  /// Maps a code to a title and help key pair, or null when no arm matches. Arms are tried top to
  /// bottom, so the position of the guarded arms matters. LICENSE_PLATFORM_KEYS_NOT_PINNED gets its
  /// own keys only because it comes before the LICENSE_PLATFORM_ prefix guard, and
  /// RECOVERY_CATALOG_UNAVAILABLE and RECOVERY_STACK_WITHDRAWN likewise come before the
  /// RECOVERY_STACK_ guard. Constants listed after the PreflightPresentation.Keys guard, such as
  /// PARTIAL_MODULE_REMOVAL_UNSUPPORTED, are reached only if that helper returns null for them.
  /// Every CLAIM_ code gets a non-null pair from ClaimRefusal.
  /// </summary>
  public static (string Title, string Help)? Keys(string code)
    => code switch
    {
      "TARGET_RUNNER_VERIFICATION_FAILED" or
      "TOOLS_PREPARATION_NOT_CONFIRMED" =>
        ("installerTargetToolsFailedTitle", "installerTargetToolsFailedHelp"),
      "HOST_PORT_PROFILE_UNSUPPORTED" =>
        ("installerPortProfileUnsupportedTitle", "installerPortProfileUnsupportedHelp"),
      "ENVIRONMENT_PORT_PROFILE_CHANGED" or
      "PORT_PROFILE_CONFIG_OVERRIDE" or
      "INVALID_HOST_PORT_OFFSET" =>
        ("installerPortProfileChangedTitle", "installerPortProfileChangedHelp"),
      _ when ApplicationControl.IsCode(code) =>
        (ApplicationControl.TitleKey(code), ApplicationControl.HelpKey(null)),
      "LICENSE_ACTIVATION_FAILED" =>
        ("installerTaskActivationFailedTitle", "installerTaskActivationFailedHelp"),
      "LICENSE_ACTIVATION_RESULT_UNKNOWN" =>
        ("installerTaskActivationResultUnknownTitle", "installerTaskActivationResultUnknownHelp"),
      "LICENSE_RELAY_UNAVAILABLE" =>
        ("installerTaskLicenseRelayTitle", "installerTaskLicenseRelayHelp"),
      "LICENSE_RELAY_UPSTREAM_FAILED" =>
        ("installerTaskLicensePlatformTitle", "installerTaskLicenseRelayUpstreamHelp"),
      "LICENSE_PLATFORM_KEYS_NOT_PINNED" =>
        ("installerTaskLicenseKeysTitle", "installerTaskLicenseKeysHelp"),
      _ when code.StartsWith("LICENSE_PLATFORM_", StringComparison.Ordinal) =>
        ("installerTaskLicensePlatformTitle", "installerTaskLicensePlatformPlanHelp"),
      "PLAN_INPUT_CHANGED" =>
        ("installerWorkflowInputChangedTitle", "installerWorkflowInputChangedHelp"),
      "COMPOSITE_BACKEND_NOT_SUBMITTED" =>
        ("installerWorkflowBackendNotSubmittedTitle", "installerWorkflowBackendNotSubmittedHelp"),
      "INSTALLER_UPDATE_REQUIRED" or "UNSUPPORTED_METADATA_SCHEMA" =>
        ("installerWorkflowInstallerUpdateTitle", "installerWorkflowInstallerUpdateHelp"),
      "METADATA_ISSUED_IN_FUTURE" or "CLOCK_ROLLBACK_DETECTED" or "METADATA_EXPIRED" =>
        ("installerWorkflowClockCheckTitle", "installerWorkflowClockCheckHelp"),
      "METADATA_REQUEST_TIMEOUT" or "DISTRIBUTION_UNREACHABLE" or "METADATA_READ_FAILED" =>
        ("installerNetworkUnreachableTitle", "installerNetworkHelp"),
      "RESTART_REQUIRED" =>
        ("installerPlatformRestartTitle", "installerPlatformRestartHelp"),
      "NATIVE_RESTART_REQUIRED" =>
        ("installerCompositeRestartTitle", "installerCompositeRestartHelp"),
      "DISTRIBUTION_PROXY_AUTH_REQUIRED" =>
        ("installerWorkflowProxyAuthTitle", "installerWorkflowProxyAuthHelp"),
      "DISTRIBUTION_PROXY_UNREACHABLE" =>
        ("installerWorkflowProxyUnreachableTitle", "installerWorkflowProxyUnreachableHelp"),
      "NATIVE_OPERATION_PENDING" =>
        ("installerWorkflowNativePendingTitle", "installerWorkflowNativePendingHelp"),
      "INSTALLER_CHANNEL_UPDATE_UNAVAILABLE" =>
        ("installerWorkflowInstallerChannelUpdateTitle", "installerWorkflowInstallerChannelUpdateHelp"),
      "TOOL_UPDATE_FAILED" or
      "TOOL_UPDATE_START_FAILED" or
      "TOOL_UPDATE_SOURCE_INVALID" =>
        ("installerToolUpdateFailedTitle", "installerToolUpdateFailedHelp"),
      "MAINTENANCE_UPDATE_NOT_REQUIRED" or
      "MAINTENANCE_UPDATE_CHANGED" =>
        ("installerCheckUpdatesChangedTitle", "installerCheckUpdatesChangedHelp"),
      "TOOL_UPDATE_NOT_INSTALLED" or
      "TOOL_UPDATE_RESUME_INVALID" =>
        ("installerToolUpdateResumeStoppedTitle", "installerToolUpdateResumeStoppedHelp"),
      "TOOL_UPDATE_RESUME_BUSY" =>
        ("installerToolUpdateResumeStoppedTitle", "installerToolUpdateResumeBusyHelp"),
      "REPAIR_REQUIRES_UPDATE" =>
        ("installerWorkflowRepairNeedsUpdateTitle", "installerWorkflowRepairNeedsUpdateHelp"),
      "PREPARATION_STATE_UNCONFIRMED" =>
        ("installerWorkflowPreparationUnconfirmedTitle", "installerNativePreparationUnconfirmed"),
      "NATIVE_INSTALL_FAILED" =>
        ("installerWorkflowNativeFailedTitle", "installerWorkflowNativeFailedHelp"),
      "NATIVE_INSTALL_UNCONFIRMED" =>
        ("installerWorkflowNativeUnconfirmedTitle", "installerWorkflowNativeUnconfirmedHelp"),
      "DEVICE_SERVICE_START_FAILED" =>
        ("installerNativeDeviceStartTitle", "installerWorkflowDeviceStartHelp"),
      "HOST_IDENTITY_RECOVERY_REQUIRED" or
      "HOST_IDENTITY_UNAVAILABLE" or
      "RUNTIME_BACKUP_KEY_RECOVERY_REQUIRED" or
      "RUNTIME_NOT_OWNED" =>
        ("installerWorkflowIdentityLostTitle", "installerWorkflowIdentityLostHelp"),
      "RUNTIME_OWNER_NOT_DESKTOP_USER" =>
        ("installerWorkflowDesktopOwnerTitle", "installerWorkflowDesktopOwnerHelp"),
      "RUNTIME_JOB_TASK_FAILED" or
      "RUNTIME_JOB_START_FAILED" =>
        ("installerWorkflowRuntimeJobTitle", "installerWorkflowRuntimeJobHelp"),
      "RUNTIME_MAINTENANCE_ACTIVE" =>
        ("installerWorkflowRuntimeMaintenanceTitle", "installerWorkflowRuntimeMaintenanceHelp"),
      "BACKEND_AUTHORIZATION_RELEASE_FAILED" =>
        ("installerWorkflowRuntimeGateTitle", "installerWorkflowRuntimeGateHelp"),
      "BACKEND_AUTHORIZATION_EXPIRED" =>
        ("installerWorkflowRuntimeAuthorizationTitle", "installerWorkflowRuntimeAuthorizationHelp"),
      "RUNTIME_OPERATION_NOT_STARTED" =>
        ("installerRuntimeNotStarted", "installerWorkflowRuntimeNotStartedHelp"),
      "DEVICE_SERVICE_START_NOT_REQUESTED" =>
        ("installerNativeDeviceStartNotRequestedTitle", "installerNativeDeviceStartNotRequestedHelp"),
      "DEVICE_SERVICE_NOT_RUNNING" =>
        ("installerNativeDeviceStoppedTitle", "installerNativeDeviceStoppedHelp"),
      "NATIVE_INSTALLER_BUSY" =>
        ("installerNativeInstallerBusyTitle", "installerNativeInstallerBusyHelp"),
      "NATIVE_FILES_IN_USE" =>
        ("installerEditorFilesInUse", "installerEditorFilesInUseHelp"),
      "NATIVE_CLIENT_RUNNING" =>
        ("installerNativeClientRunningTitle", "installerWorkflowClientRunningHelp"),
      "NATIVE_INSTALL_CANCELLED" =>
        ("installerNativeInstallCancelledTitle", "installerNativeInstallCancelledHelp"),
      "DEVICE_DATA_NOT_PROTECTED" =>
        ("installerNativeDeviceDataTitle", "installerNativeDeviceDataHelp"),
      _ when DeviceServicePreflight.IsCode(code) =>
        (DeviceServicePreflight.TitleKey(code), DeviceServicePreflight.HelpKey(code)),
      "HOST_PORT_IN_USE" =>
        ("installerNativeBackendPortsTitle", "installerNativeBackendPortsHelp"),
      "NETWORK_CHECK_UNAVAILABLE" =>
        ("installerServicesNetworkUnknown", "installerServicesMonitorDisconnected"),
      "SERVICE_RUNTIME_STOPPED" or "SERVICES_INTENTIONALLY_STOPPED" =>
        (UsabilityPresentation.FailureTitle(code), UsabilityPresentation.FailureHint(code)),
      "SERVICE_LIFECYCLE_GATE_OWNED" or "MAINTENANCE_NOT_READY" =>
        ("installerServicesBusyTitle", "installerServicesBusyHelp"),
      "RUNTIME_STARTUP_CHANGED" or "RUNTIME_LOGIN_TASK_NOT_OWNED" or
      "RUNTIME_LAUNCHER_UNAVAILABLE" or
      "RUNTIME_STARTUP_BUSY" or "RUNTIME_STARTUP_STATE_INVALID" or
      "RUNTIME_LOGIN_TASK_UNKNOWN" or "RUNTIME_LOGIN_TASK_POSTCONDITION_FAILED" or
      "RUNTIME_TEMPORARY_HOST_EXIT_UNCONFIRMED" or "RUNTIME_HOST_EXIT_NOT_CONFIRMED" =>
        ("installerRuntimeStartupFailedTitle", "installerRuntimeStartupFailedHelp"),
      "MAINTENANCE_GATE_REQUIRED" or
      "ACTIVE_WORK_BLOCKS_MAINTENANCE" =>
        ("installerServicesBusyTitle", "installerServicesBusyHelp"),
      "SERVICE_START_UNCONFIRMED" or "SERVICE_NOT_RUNNING" =>
        ("installerServicesRecoveryTitle", "installerServicesRecoveryHelp"),
      "RUNTIME_HOST_START_FAILED" or "RUNTIME_STATE_UNAVAILABLE" or
      "RUNTIME_LOGIN_TASK_FAILED" or "RUNTIME_HOST_ALREADY_RUNNING" or
      "RUNTIME_STATE_INVALID" or "RUNTIME_STATE_CHANGED" or "RUNTIME_SETUP_BUSY" =>
        ("installerRuntimeStartupFailedTitle", "installerRuntimeStartupFailedHelp"),
      "LICENSE_RELAY_START_FAILED" =>
        ("installerTaskLicenseRelayTitle", "installerTaskLicenseRelayHelp"),
      "MAINTENANCE_UNAVAILABLE" =>
        ("installerServicesNotReadyTitle", "installerServicesNotReadyHelp"),
      "RUNTIME_SHUTDOWN_REQUIRES_STOP" or "RUNTIME_HOST_RUNNING" =>
        ("installerRuntimeShutdownFailedTitle", "installerRuntimeShutdownFailedHelp"),
      "RUNTIME_TASK_ACTIVE" or "RUNTIME_TASK_UNCONFIRMED" =>
        ("installerRuntimeShutdownFailedTitle", "installerRuntimeShutdownTaskHelp"),
      "RUNTIME_TERMINATE_UNCONFIRMED" or "RUNTIME_TERMINATE_FAILED" =>
        ("installerRuntimeShutdownFailedTitle", "installerRuntimeShutdownUnconfirmedHelp"),
      "SERVICE_STOP_PENDING" =>
        ("installerServicesRecoveryTitle", "installerServicesStopPendingHelp"),
      "SERVICE_RESTART_POLICY_INVALID" or
      "SERVICE_RESTART_POLICY_CHANGED" or "SERVICE_RESTART_POLICY_UNAVAILABLE" or
      "SERVICE_RESTART_POLICY_UNCONFIRMED" =>
        ("installerServicesRecoveryTitle", "installerServicesRecoveryHelp"),
      "SERVICE_LIFECYCLE_PLAN_STALE" or "SERVICE_STOP_NOT_CONFIRMED" or
      "SERVICE_LIFECYCLE_STATE_INVALID" or "SERVICE_LIFECYCLE_RECOVERY_REQUIRED" or
      "SERVICE_LIFECYCLE_POSTCONDITION_FAILED" or "SERVICE_LIFECYCLE_REOPEN_NOT_CONFIRMED" =>
        ("installerServicesRecoveryTitle", "installerServicesRecoveryHelp"),
      "HOST_PORT_OTHER_ACCOUNT" =>
        ("installerNativeBackendPortsOtherAccountTitle", "installerNativeBackendPortsOtherAccountHelp"),
      "NATIVE_SIGNATURE_INVALID" =>
        ("installerWorkflowNativeSignatureTitle", "installerWorkflowNativeSignatureHelp"),
      "NATIVE_RECEIPT_REQUIRED" =>
        ("installerWorkflowNativeReceiptTitle", "installerWorkflowNativeReceiptHelp"),
      "NATIVE_RUNTIME_MODE_HANDOFF_REQUIRED" =>
        ("installerWorkflowNativeModeTitle", "installerWorkflowNativeModeHelp"),
      "NATIVE_START_FAILED" =>
        ("installerWorkflowNativeStartTitle", "installerWorkflowNativeStartHelp"),
      "NATIVE_READBACK_MISMATCH" =>
        ("installerNativeResultUnconfirmed", "installerNativeFailedHint"),
      "NATIVE_DEVICE_INSTANCE_CHANGED" =>
        ("installerWorkflowDeviceInstanceTitle", "installerWorkflowDeviceInstanceHelp"),
      "NATIVE_DEVICE_MODE_CHANGED" =>
        ("installerWorkflowDeviceModeChangedTitle", "installerWorkflowDeviceModeChangedHelp"),
      "COMPOSITE_PREPARATION_INCOMPLETE" =>
        ("installerCompositePartial", "installerWorkflowRetryHint"),
      "BACKEND_DELIVERY_REQUIRED" =>
        ("installerWorkflowBackendDeliveryTitle", "installerWorkflowBackendDeliveryHelp"),
      "OFFICIAL_CATALOG_UNAVAILABLE" =>
        ("installerCatalogUnreadable", "installerCatalogUnreadableHelp"),
      "RECOMMENDED_RELEASE_UNAVAILABLE" =>
        ("installerCompositeRecommendedUnavailable", "installerCompositeRecommendedUnavailableHelp"),
      "NO_COMPATIBLE_RELEASE" =>
        ("installerWorkflowNoCompatibleTitle", "installerWorkflowNoCompatibleHelp"),
      "TARGET_DISK_FULL" =>
        ("installerTaskDiskFullTitle", "installerTaskDiskFullHelp"),
      "TARGET_STORAGE_FAILED" =>
        ("installerTaskStorageFailedTitle", "installerTaskStorageFailedHelp"),
      "HEALTH_UNAVAILABLE" =>
        ("installerTaskHealthUnavailableTitle", "installerTaskHealthUnavailableHelp"),
      "TRANSFER_LOCKED" =>
        ("installerTaskTransferLockedTitle", "installerTaskTransferLockedHelp"),
      "TRANSFER_DESTINATION_UNSAFE" =>
        ("installerTaskDestinationUnsafeTitle", "installerTaskDestinationUnsafeHelp"),
      "TRANSFER_VERIFICATION_FAILED" =>
        ("installerTaskTransferVerificationTitle", "installerTaskTransferVerificationHelp"),
      "WSL_SERVICE_FAILED" =>
        ("installerTaskWslServiceTitle", "installerTaskWslServiceHelp"),
      "WSL_DISTRIBUTION_NOT_FOUND" =>
        ("installerTaskWslDistributionTitle", "installerTaskWslDistributionHelp"),
      "RUNTIME_IMPORT_RECOVERY_REQUIRED" =>
        ("installerTaskImportRecoveryTitle", "installerTaskImportRecoveryHelp"),
      "RUNTIME_IMPORT_DIRECTORY_UNPROVEN" =>
        ("installerTaskImportUnprovenTitle", "installerTaskImportUnprovenHelp"),
      "RUNTIME_DIRECTORY_NOT_EMPTY" =>
        ("installerTaskRuntimeDirectoryNotEmptyTitle", "installerTaskRuntimeDirectoryNotEmptyHelp"),
      "RUNTIME_DIRECTORY_PROTECTED" =>
        ("installerTaskRuntimeDirectoryProtectedTitle", "installerTaskRuntimeDirectoryProtectedHelp"),
      "OPERATION_ENVIRONMENT_REMOVED" or
      "ENVIRONMENT_REMOVED_REQUIRES_NEW_PLAN" or
      "ENVIRONMENT_REMOVED_REQUIRES_UNFINISHED_JOURNAL" =>
        ("installerTaskEnvironmentRemovedTitle", "installerTaskEnvironmentRemovedHelp"),
      _ when PreflightPresentation.Keys(code) is { } preflight => preflight,
      _ when IsModuleNotRunning(code) =>
        ("installerBackendModuleNotRunningTitle", "installerBackendModuleNotRunningHelp"),
      "PARTIAL_MODULE_REMOVAL_UNSUPPORTED" =>
        ("installerPartialRemovalTitle", "installerPartialRemovalHelp"),
      "SIGNED_REMOVAL_TRANSITION_REQUIRED" or "REMOVAL_COMBINATION_BLOCKED" =>
        ("installerRemovalTransitionTitle", "installerRemovalTransitionHelp"),
      "MODULE_DATA_OWNERSHIP_REQUIRED" or "SHARED_MODULE_DATA_CANNOT_BE_PURGED" =>
        ("installerRemovalDataTitle", "installerRemovalDataHelp"),
      "MODULE_DATA_CLEANUP_FAILED" =>
        ("installerRemovalCleanupTitle", "installerRemovalCleanupHelp"),
      "RETAINED_MODULE_DATA_INCOMPATIBLE" =>
        ("installerRetainedDataTitle", "installerRetainedDataHelp"),
      "INSTALLED_DEPENDENT_BLOCKS_REMOVAL" =>
        ("installerRemovalDependentsTitle", "installerRemovalDependentsHelp"),
      "DATA_RESTORE_REQUIRES_MATCHING_RELEASE" or
      "DATA_RESTORE_REQUIRES_OPTIONAL_MODULES" or
      "MODULE_MUST_BE_REINSTALLED_BEFORE_RESTORE" =>
        ("installerModuleRestoreTitle", "installerModuleRestoreHelp"),
      "CORE_MODULE_REMOVAL_REQUIRES_ENVIRONMENT_UNINSTALL" =>
        ("installerRemovalCoreTitle", "installerRemovalCoreHelp"),
      "REINSTALL_PREVIOUS_OPERATION_ACTIVE" or
      "REINSTALL_GATE_REMOVAL_REQUIRED" or
      "REINSTALL_GATE_REQUIRED" or "REINSTALL_GATE_INVALID" or
      "REINSTALL_CONTAINERS_PRESENT" =>
        ("installerReinstallProofTitle", "installerReinstallProofHelp"),
      "CONTAINER_ID_READBACK_INVALID" or "CONTAINER_ID_MISMATCH" or
      "CONTAINER_ID_INVALID" =>
        ("installerContainerIdentityTitle", "installerContainerIdentityHelp"),
      "BACKEND_AUTHORIZATION_FORBIDDEN" or
      "BACKEND_AUTHORIZATION_CREDENTIALS_REJECTED" =>
        ("installerAuthorizationRejectedTitle", "installerAuthorizationRejectedHelp"),
      "SUPER_ADMIN_VERIFICATION_REQUIRED" =>
        ("installerAuthorizationLegacyTitle", "installerAuthorizationLegacyHelp"),
      "BACKEND_AUTHORIZATION_CONFLICT" =>
        ("installerAuthorizationConflictTitle", "installerAuthorizationConflictHelp"),
      "RECOVERY_CATALOG_UNAVAILABLE" or "RECOVERY_STACK_WITHDRAWN" =>
        ("installerRecoveryStackTitle", "installerRecoveryStackHelp"),
      _ when code.StartsWith("RECOVERY_STACK_", StringComparison.Ordinal) ||
          code is "RECOVERY_BINDING_INVALID" or
          "RECOVERY_BINDING_REFERENCE_INVALID" or
          "RECOVERY_OFFICIAL_UPGRADE_REQUIRED" =>
        ("installerRecoveryBindingTitle", "installerRecoveryBindingHelp"),
      "BACKUP_DIGEST_MISMATCH" or
      "BACKUP_AUTHENTICATION_FAILED" or
      "BACKUP_FILE_INVALID" or
      "BACKUP_CORRUPT" or
      "BACKUP_DIGEST_INVALID" =>
        ("installerBackupDamagedTitle", "installerBackupDamagedHelp"),
      "CANCEL_NOT_CONFIRMED" =>
        ("installerTaskCancelNotConfirmedTitle", "installerTaskCancelNotConfirmedHelp"),
      "ACTIVE_OPERATION_REQUIRES_RECOVERY" or "RUNTIME_SNAPSHOT_ACTIVE" =>
        ("installerTaskUnfinishedTitle", "installerTaskUnfinishedHelp"),
      "TARGET_BUSY" =>
        ("installerResourceBusy", "installerResourceBusyHelp"),
      _ when code.StartsWith("CLAIM_", StringComparison.Ordinal) =>
        ClaimRefusal(code),
      _ => null,
    };

  /// <summary>
  /// These four codes count as a backend module not running; ShowsDetail and Keys both use this
  /// check, so a code added here gains detail display and the shared module keys.
  /// </summary>
  public static bool IsModuleNotRunning(string code) =>
    code is "CONTAINER_NOT_READY" or "INITIALIZATION_NOT_COMPLETED" or "REQUIRED_CONTAINER_MISSING" or "CONTAINERS_MISSING";

  /// <summary>
  /// Only CONTAINER_NOT_READY counts as startable; the other three module-not-running codes do not.
  /// </summary>
  public static bool IsStartable(string code) => code == "CONTAINER_NOT_READY";

  /// <summary>
  /// Any code that UsabilityPresentation treats as runtime-unavailable is Informational, whatever
  /// the switch says. The listed codes need user intervention, and every other code is Blocking,
  /// including unknown codes and the empty string.
  /// </summary>
  public static FailureSeverity Severity(string code) =>
    UsabilityPresentation.RuntimeUnavailable(code) ? FailureSeverity.Informational :
    code switch
    {
      "PLAN_INPUT_CHANGED" or "PREPARATION_STATE_UNCONFIRMED" or
      "CANCEL_NOT_CONFIRMED" or
      "REPAIR_REQUIRES_UPDATE" or "NATIVE_OPERATION_PENDING" or
      "RESTART_REQUIRED" or "NATIVE_RESTART_REQUIRED" or
      "TOOL_UPDATE_RESUME_BUSY" or "TOOL_UPDATE_RESUME_INVALID" or
      "MAINTENANCE_UPDATE_CHANGED" or "TOOL_UPDATE_NOT_INSTALLED" or
      "MAINTENANCE_UPDATE_NOT_REQUIRED" => FailureSeverity.Intervention,
      _ => FailureSeverity.Blocking,
    };

  /// <summary>
  /// Matches a fixed set of eight codes, most of them about missing input, confirmation or
  /// selection, plus OPERATION_IN_PROGRESS; any other code returns false.
  /// </summary>
  public static bool IsInputRefusal(string code) =>
    code is "EMPTY_SELECTION" or "RESOURCE_REQUIRED" or
      "VERIFIED_BACKUP_REQUIRED" or "ACTIVATION_CODE_REQUIRED" or
      "RESTORE_CONFIRMATION_REQUIRED" or "TARGET_INPUT_REQUIRED" or
      "OPERATION_IN_PROGRESS" or "LICENSE_ACTIVATION_REQUIRED";

  /// <summary>
  /// Returns false for PLAN_INPUT_CHANGED and for any code that has an update-channel notice on the
  /// given channel; every other code returns true.
  /// </summary>
  public static bool ReplacesWorkingHint(string code, string channel) =>
    code != "PLAN_INPUT_CHANGED" && UpdateChannelPolicy.Notice(code, channel) is null;

  /// <summary>
  /// Chooses the generic title key by whether the failure came from the remote coordinator or the
  /// local workflow.
  /// </summary>
  public static string FallbackTitle(bool remote) =>
    remote ? "installerCoordinatorFailed" : "installerWorkflowOperationIncomplete";

  /// <summary>
  /// Always returns a pair. Keys calls it only for codes starting with CLAIM_, but since it is
  /// public, any code not matched here, CLAIM_ or not, falls through to the identity-conflict check
  /// and then to the generic blocked keys.
  /// </summary>
  public static (string Title, string Help) ClaimRefusal(string code) => code switch
  {
    "CLAIM_RUNTIME_UNAVAILABLE" =>
      ("installerClaimNotFoundTitle", "installerClaimNotFoundHelp"),
    "CLAIM_PENDING_OPERATION" =>
      ("installerOwnershipPending", "installerClaimPendingHelp"),
    "CLAIM_METADATA_UNAVAILABLE" =>
      ("installerClaimMetadataTitle", "installerClaimMetadataHelp"),
    _ when UsabilityPresentation.IdentityConflict(code) =>
      ("installerUxIdentityError", "installerUxIdentityHint"),
    _ =>
      ("installerClaimBlocked", "installerClaimBlockedHelp"),
  };
}
