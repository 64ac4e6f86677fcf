using System.Text.Json.Serialization;

namespace TalroVia.Onboard.Core.State;

/// <summary>What survives a restart: the practice this computer is connected to.</summary>
public sealed record OnboardState
{
    public string? PracticeId { get; init; }
    public string? AgentToken { get; init; }
    public string? ApiUrl { get; init; }
    public string? DashboardUrl { get; init; }
    public string? OwnerEmail { get; init; }
    public string? TrialEndsAt { get; init; }
    public string? PracticeName { get; init; }
    /// <summary>The masked product key.</summary>
    public string? OnboardCode { get; init; }
    public string? ActivatedAt { get; init; }
    public bool AutoStartInitialized { get; init; }

    /// <summary>Holds an agent token, so the agent can sync without onboarding again.</summary>
    [JsonIgnore]
    public bool IsActivated => !string.IsNullOrWhiteSpace(AgentToken);
}
