namespace TalroVia.Onboard.Core.Backend;

/// <summary>The code statuses the server reports when it validates an activation code.</summary>
public static class CodeStatuses
{
    /// <summary>The code already completed its setup scan.</summary>
    public static bool IsConsumed(string? status) => string.Equals(status, "consumed", StringComparison.OrdinalIgnoreCase);

    /// <summary>The code was switched off by TalroVia.</summary>
    public static bool IsBlocked(string? status) => string.Equals(status, "blocked", StringComparison.OrdinalIgnoreCase);
}
