namespace TalroVia.Onboard.Core.Models;

public sealed class TrialSignupResponse
{
    public bool Ok { get; init; }
    public string? Code { get; init; }
    /// <summary>
    /// The mock fills this in ISO 8601 round-trip form.
    /// </summary>
    public string? TrialEndsAt { get; init; }
    public string? Error { get; init; }
}

/// <summary>What both a code activation and an owner login hand back: the agent's identity.</summary>
public sealed class ActivationResponse
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string? Message { get; init; }
    public string? PracticeId { get; init; }
    public string? AgentToken { get; init; }
    /// <summary>
    /// The mock leaves both URLs null.
    /// </summary>
    public string? ApiUrl { get; init; }
    public string? DashboardUrl { get; init; }
    public string? OwnerEmail { get; init; }
}

public sealed class ValidateCodeResponse
{
    public bool Valid { get; init; }
    /// <summary>"valid", "consumed", "blocked" or "unknown"; see CodeStatuses.</summary>
    public string? CodeStatus { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// The mock sets a token only when Valid is true.
    /// </summary>
    public string? Token { get; init; }
    public string? CustomerName { get; init; }
    public string? PracticeManagementSystem { get; init; }
    public string? CollectorType { get; init; }
    public string? DataMode { get; init; }
}

public sealed class StartSessionResponse
{
    /// <summary>
    /// The mock derives all three from one shared id.
    /// </summary>
    public string SessionId { get; init; } = "";
    public string UploadId { get; init; } = "";
    public string UploadUrl { get; init; } = "";
}

public sealed class CompleteSessionResponse
{
    /// <summary>ISO 8601 time the server confirmed the upload.</summary>
    public string? CompletedAt { get; init; }
    public string? ConfirmationId { get; init; }
}

public sealed class AgentRebindResponse
{
    public bool Ok { get; init; }
    /// <summary>
    /// Set only when Ok is false.
    /// </summary>
    public string? Error { get; init; }
}
