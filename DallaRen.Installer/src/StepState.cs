namespace DallaRen.Installer;

/// <summary>
/// The marker a stepper draws for one step. Unlike SetupStepStatus it has no Stopped: a stopped
/// step draws as pending.
/// </summary>
public enum StepState
{
    Pending,
    Current,
    Done,
    Failed,
}
