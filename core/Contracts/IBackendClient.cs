using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.Core.Contracts;

/// <summary>
/// The TalroVia server. A rejection comes back as a response with Ok/Valid false and a message;
/// a server that cannot be reached or answers garbage throws <see cref="BackendException"/>.
/// </summary>
public interface IBackendClient
{
    Task<TrialSignupResponse> TrialSignupAsync(TrialSignupRequest request);
    Task<ActivationResponse> ActivateAsync(ActivateRequest request);
    Task<ActivationResponse> AgentLoginAsync(AgentLoginRequest request);
    Task<ValidateCodeResponse> ValidateCodeAsync(ValidateCodeRequest request);
    Task<StartSessionResponse> StartSessionAsync(StartSessionRequest request);
    Task<CompleteSessionResponse> CompleteSessionAsync(CompleteSessionRequest request);
    Task<AgentRebindResponse> AgentRebindAsync(AgentRebindRequest request);
}

/// <summary>The server could not be reached or its answer could not be read.</summary>
public sealed class BackendException : Exception
{
    public BackendException(string message, Exception? inner = null) : base(message, inner) { }
}
