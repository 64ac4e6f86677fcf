/*
 * Plain enums with no behaviour: badge styles, confirm and phase progress, wizard step position,
 * and sync sections.
 */
namespace TalroVia.Onboard.App.ViewModels;

public enum BadgeKind
{
    Neutral,
    Success,
    Warning,
    Danger,
    Info
}

public enum ConfirmPhase
{
    Idle,
    Working,
    Success
}

public enum PhaseState
{
    Pending,
    Active,
    Done,
    Error
}

public enum StepState
{
    Upcoming,
    Active,
    Done
}

public enum SyncSection
{
    Status,
    Clearinghouse,
    Settings
}
