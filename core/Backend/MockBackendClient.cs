using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Util;

namespace TalroVia.Onboard.Core.Backend;

/// <summary>
/// The product's own demo backend for --mock and preview mode. Answers are computed from the
/// request and the clock. With <c>forceSyncApproved</c> every code validates and every activation
/// or login succeeds; without it only preview codes do.
/// </summary>
public sealed class MockBackendClient : IBackendClient
{
    private readonly IOnboardLogger _logger;
    private readonly bool _forceSyncApproved;

    public MockBackendClient(IOnboardLogger logger, bool forceSyncApproved = false)
    {
        _logger = logger;
        _forceSyncApproved = forceSyncApproved;
    }

    public Task<TrialSignupResponse> TrialSignupAsync(TrialSignupRequest request)
    {
        _logger.Info("mock_trial_signup");
        // A preview code, so the activation that follows succeeds in either mode.
        var code = PreviewCodes.Prefix + Hash($"{request.Email}|{request.PracticeName}|{DateTimeOffset.UtcNow:O}")[..8].ToUpperInvariant();
        return Task.FromResult(new TrialSignupResponse
        {
            Ok = true,
            Code = code,
            TrialEndsAt = DateTimeOffset.UtcNow.AddDays(14).ToString("O"),
        });
    }

    public Task<ActivationResponse> ActivateAsync(ActivateRequest request)
    {
        _logger.Info("mock_activate");
        // Approved lets every code through with forceSyncApproved, and only preview codes without
        // it.
        return Task.FromResult(Approved(request.Code)
            ? Activation(request.Code, null, request.MachineFingerprintHash)
            : new ActivationResponse { Ok = false, Error = "That code is not a preview code." });
    }

    public Task<ActivationResponse> AgentLoginAsync(AgentLoginRequest request)
    {
        _logger.Info("mock_login");
        // The password is never checked. The email is the activation key, so one email always maps
        // to one practice id.
        return Task.FromResult(_forceSyncApproved
            ? Activation(request.Email, request.Email, request.MachineFingerprintHash)
            : new ActivationResponse { Ok = false, Error = "Sign-in is not available in preview mode." });
    }

    public Task<ValidateCodeResponse> ValidateCodeAsync(ValidateCodeRequest request)
    {
        _logger.Info("mock_validate_code");
        if (!Approved(request.OnboardCode))
        {
            return Task.FromResult(new ValidateCodeResponse
            {
                Valid = false,
                CodeStatus = "unknown",
                Message = "We could not find that activation code.",
            });
        }
        return Task.FromResult(new ValidateCodeResponse
        {
            Valid = true,
            CodeStatus = "valid",
            Token = Hash("validation|" + request.OnboardCode + "|" + request.MachineFingerprintHash),
            CustomerName = "Demo Practice",
            PracticeManagementSystem = "Eaglesoft",
            CollectorType = "eaglesoft",
            DataMode = "schema-only",
        });
    }

    public Task<StartSessionResponse> StartSessionAsync(StartSessionRequest request)
    {
        _logger.Info("mock_session_start");
        // One 16-hex-digit id is shared by the session, the upload and the URL. The timestamp
        // keeps repeated starts apart.
        var id = Hash($"{request.OnboardCode}|{request.ResultManifestHash}|{DateTimeOffset.UtcNow:O}")[..16];
        return Task.FromResult(new StartSessionResponse
        {
            SessionId = "mock-session-" + id,
            UploadId = "mock-upload-" + id,
            UploadUrl = "mock://upload/" + id,
        });
    }

    public Task<CompleteSessionResponse> CompleteSessionAsync(CompleteSessionRequest request)
    {
        _logger.Info("mock_session_complete");
        return Task.FromResult(new CompleteSessionResponse
        {
            CompletedAt = DateTimeOffset.UtcNow.ToString("O"),
            ConfirmationId = "MOCK-" + Hash(request.SessionId + "|" + request.PayloadHash)[..10].ToUpperInvariant(),
        });
    }

    public Task<AgentRebindResponse> AgentRebindAsync(AgentRebindRequest request)
    {
        _logger.Info("mock_rebind");
        // Any non-empty password succeeds; only a missing one is refused.
        return Task.FromResult(string.IsNullOrEmpty(request.Password)
            ? new AgentRebindResponse { Ok = false, Error = "Enter your dashboard password." }
            : new AgentRebindResponse { Ok = true });
    }

    private bool Approved(string? code) => _forceSyncApproved || PreviewCodes.IsPreview(code);

    // The demo has no server, so there is no API or dashboard URL to hand out.
    private static ActivationResponse Activation(string key, string? ownerEmail, string? fingerprint) => new()
    {
        Ok = true,
        PracticeId = "mock-" + Hash("practice|" + key)[..12],
        AgentToken = Hash($"token|{key}|{fingerprint}"),
        OwnerEmail = ownerEmail,
    };

    private static string Hash(string text) => Hashing.Sha256Hex(text);
}
