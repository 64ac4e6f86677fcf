namespace TalroVia.Onboard.Core.Models;

public sealed class TrialSignupRequest
{
    /// <summary>
    /// Empty-string defaults keep these fields non-null when a caller leaves them unset.
    /// </summary>
    public string PracticeName { get; init; } = "";
    public string Email { get; init; } = "";
    public string Software { get; init; } = "";
}

public sealed class ActivateRequest
{
    public string Code { get; init; } = "";
    public string AppVersion { get; init; } = "";
    /// <summary>
    /// Optional. When null, the mock builds the agent token from the code alone.
    /// </summary>
    public string? MachineFingerprintHash { get; init; }
}

public sealed class AgentLoginRequest
{
    public string Email { get; init; } = "";
    public string Password { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public string? MachineFingerprintHash { get; init; }
}

public sealed class ValidateCodeRequest
{
    public string OnboardCode { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public string? MachineFingerprintHash { get; init; }
}

public sealed class StartSessionRequest
{
    public string? OnboardCode { get; init; }
    public string? Token { get; init; }
    public string CustomerName { get; init; } = "";
    public string CollectorType { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public bool ConsentAccepted { get; init; }
    public DateTimeOffset ConsentTimestamp { get; init; }
    public string ResultManifestHash { get; init; } = "";
    public string? MachineFingerprintHash { get; init; }
    public long PayloadSize { get; init; }
}

public sealed class CompleteSessionRequest
{
    public string SessionId { get; init; } = "";
    public string UploadId { get; init; } = "";
    public string PayloadHash { get; init; } = "";
    public long PayloadSize { get; init; }
    public string Status { get; init; } = "";
}

/// <summary>Re-confirms this computer for the signed-in practice after a database mismatch.</summary>
public sealed class AgentRebindRequest
{
    public string? Email { get; init; }
    /// <summary>
    /// The mock refuses an empty password and accepts any other.
    /// </summary>
    public string Password { get; init; } = "";
}
