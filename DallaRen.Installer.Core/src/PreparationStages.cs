/*
 * Works out which of the three stages a snapshot is in, and which caption, percentage and phase
 * sample go with it. `Current` is the basis for all of it: an explicit stage wins, then a message
 * key from the install-and-open steps, then the install phase. `PhaseSample`, `PhasePercentage`
 * and `CaptionKey` each ask `Current` first. That way, once the install-and-open stage begins,
 * native install progress takes the place of phase telemetry. `FromHelper` moves a snapshot
 * forward on a helper key and clears any progress left from the step before.
 */
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>
/// Maps helper progress keys and install snapshots onto the three preparation
/// stages: checking resources, preparing the tool, and installing and opening.
/// It contains no transport and owns no process state.
/// </summary>
public static class PreparationStages
{
	/// <summary>
	/// Holds the three stages in the same order the class summary names them.
	/// </summary>
	public static readonly IReadOnlyList<PreparationStage> All = Array.AsReadOnly(new[]
	{
		PreparationStage.CheckResources, PreparationStage.PrepareTool, PreparationStage.InstallAndOpen,
	});

	public static bool IsWelcome(InstallSnapshot snapshot) => snapshot.Phase == InstallPhase.Ready;
	/// <summary>
	/// Before completion, the install-and-open stage shows no phase sample at all. Otherwise
	/// telemetry is passed on only when its scope is "phase"; any other scope gives null.
	/// </summary>
	public static ProgressSample? PhaseSample(InstallSnapshot snapshot) =>
		Current(snapshot) == PreparationStage.InstallAndOpen && snapshot.Phase != InstallPhase.Completed
			? null : snapshot.Telemetry?.Scope == "phase" ? snapshot.Telemetry : null;
	/// <summary>
	/// Before completion, the install-and-open stage takes its percent from a valid native
	/// "install" report, capped at 99, so a native 100 shows as 99 until the phase is Completed.
	/// Any other stage, or a completed one, shows `Progress`, unless telemetry with a non-phase
	/// scope is present, which gives null.
	/// </summary>
	public static int? PhasePercentage(InstallSnapshot snapshot) =>
		Current(snapshot) == PreparationStage.InstallAndOpen && snapshot.Phase != InstallPhase.Completed
			? snapshot.NativeProgress is { IsValid: true, Stage: "install", Percent: { } install }
				? Math.Min(99, install) : null
			: snapshot.Telemetry is not null && snapshot.Telemetry.Scope != "phase" ? null : snapshot.Progress;

	/// <summary>
	/// Any stage other than the first two, including a null-free default, falls to the install
	/// label.
	/// </summary>
	public static string LabelKey(PreparationStage stage) => stage switch
	{
		PreparationStage.CheckResources => "installerSetupStageCheck",
		PreparationStage.PrepareTool => "installerSetupStagePrepare",
		_ => "installerSetupStageInstall",
	};

	/// <summary>
	/// Each of the three known helper keys sets the stage and message and clears `Progress` and
	/// `Telemetry`, so numbers from the previous step do not carry over. An unknown key returns the
	/// snapshot unchanged.
	/// </summary>
	public static InstallSnapshot FromHelper(InstallSnapshot current, string key) => key switch
	{
		"onlineOfflineChecking" => current with { PreparationStage = PreparationStage.CheckResources, MessageKey = "installerSetupCheckingResources", Progress = null, Telemetry = null },
		"onlineChecking" => current with { PreparationStage = PreparationStage.CheckResources, MessageKey = "installerSetupContactingServer", Progress = null, Telemetry = null },
		"onlineDownloading" => current with { PreparationStage = PreparationStage.PrepareTool, MessageKey = "installerSetupPreparingTool", Progress = null, Telemetry = null },
		_ => current,
	};

	public static string CaptionKey(InstallSnapshot snapshot, bool opening = false)
	{
		// The checks run in priority order: elevation beats confirming, which beats the generic
		// wait caption. The stage-based captions are reached only when none of these match.
		if (snapshot.NativeProgress is { IsValid: true, Stage: "elevate" }) return "installerSetupElevatingCaption";
		if (snapshot.MessageKey == "installerSetupConfirmingOpened") return "installerSetupConfirmingCaption";
		if (opening || snapshot.MessageKey == "installerSetupOpening" ||
			snapshot.NativeProgress is { IsValid: true, Stage: "verify" or "open" })
			return "installerSetupWait";
		return Current(snapshot) == PreparationStage.InstallAndOpen ? snapshot.NativeProgress is { Stage: "install", IsValid: true }
			? "installerSetupInstallProgress" : "installerSetupWorking"
			: snapshot.Progress is not null || snapshot.Telemetry is not null
				? "installerSetupStageProgress" : "installerSetupWorking";
	}

	/// <summary>
	/// Formats with the invariant culture, so the id is the same in every locale; attempt 3 gives
	/// "preparation-3".
	/// </summary>
	public static string ProgressId(int attempt) => "preparation-" + attempt.ToString(System.Globalization.CultureInfo.InvariantCulture);
	/// <summary>
	/// Phase `Ready` maps to `CheckResources`, and tool removal phases map to `PrepareTool`. Any
	/// other phase without a stage or a listed message key yields null.
	/// </summary>
	public static PreparationStage? Current(InstallSnapshot snapshot) => snapshot.PreparationStage ?? snapshot.MessageKey switch
	{
		"installerSetupInstalling" or "installerSetupOpenFailed" or "installerSetupVerifying" or
			"installerSetupElevating" or "installerSetupOpening" or "installerSetupOpenUnconfirmed" or
			"installerSetupConfirmingOpened"
			=> PreparationStage.InstallAndOpen,
		_ => snapshot.Phase switch
		{
			InstallPhase.Ready => PreparationStage.CheckResources,
			InstallPhase.RemovingTool or InstallPhase.ToolRemoved => PreparationStage.PrepareTool,
			_ => null,
		},
	};
}
