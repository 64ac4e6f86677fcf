using System.Net.Http.Json;
using System.Text.Json;
using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.Core.Backend;

/// <summary>
/// The TalroVia server over HTTP: each call is a JSON POST to a path under the base URL.
/// A 4xx answer with a JSON body is the server's rejection and comes back as the response;
/// anything else that is not a readable success throws <see cref="BackendException"/>.
/// </summary>
public sealed class HttpBackendClient : IBackendClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly IOnboardLogger _logger;

    public HttpBackendClient(HttpClient http, string baseUrl, IOnboardLogger logger)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
        _logger = logger;
    }

    public Task<TrialSignupResponse> TrialSignupAsync(TrialSignupRequest request) =>
        PostAsync<TrialSignupResponse>("/api/onboard/trial-signup", request, rejectable: true);

    public Task<ActivationResponse> ActivateAsync(ActivateRequest request) =>
        PostAsync<ActivationResponse>("/api/onboard/activate", request, rejectable: true);

    public Task<ActivationResponse> AgentLoginAsync(AgentLoginRequest request) =>
        PostAsync<ActivationResponse>("/api/agent/login", request, rejectable: true);

    public Task<ValidateCodeResponse> ValidateCodeAsync(ValidateCodeRequest request) =>
        PostAsync<ValidateCodeResponse>("/api/onboard/validate-code", request, rejectable: true);

    // The session answers carry no rejection flag, so a refused session is an exception.
    public Task<StartSessionResponse> StartSessionAsync(StartSessionRequest request) =>
        PostAsync<StartSessionResponse>("/api/onboard/sessions/start", request, rejectable: false);

    public Task<CompleteSessionResponse> CompleteSessionAsync(CompleteSessionRequest request) =>
        PostAsync<CompleteSessionResponse>("/api/onboard/sessions/complete", request, rejectable: false);

    public Task<AgentRebindResponse> AgentRebindAsync(AgentRebindRequest request) =>
        PostAsync<AgentRebindResponse>("/api/agent/rebind", request, rejectable: true);

    private async Task<T> PostAsync<T>(string path, object request, bool rejectable)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync(_baseUrl + path, request, Json);
            var code = (int)resp.StatusCode;
            if (!resp.IsSuccessStatusCode && !(rejectable && code is >= 400 and < 500))
                throw new BackendException($"The server answered {code}.");
            return await resp.Content.ReadFromJsonAsync<T>(Json)
                ?? throw new BackendException("The server sent an empty answer.");
        }
        catch (Exception ex)
        {
            _logger.Warn("backend_call_failed", $"{path} {ex.GetType().Name}");
            if (ex is BackendException) throw;
            throw new BackendException("We could not reach TalroVia.", ex);
        }
    }
}
