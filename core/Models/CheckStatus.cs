namespace TalroVia.Onboard.Core.Models;

/// <summary>
/// Outcome of a check or a step. The view models use a few names for the same meaning, so
/// those are aliases of one value (Pass and Success are Passed; Fail and Error are Failed).
/// </summary>
public enum CheckStatus
{
    NotStarted,
    Idle,
    Pending,
    Checking,
    Neutral,
    Passed,
    Warning,
    Blocked,
    Failed,
    Unknown,
    Pass = Passed,
    Success = Passed,
    Fail = Failed,
    Error = Failed,
}
