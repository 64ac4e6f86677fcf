using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TalroVia.Onboard.Core.Logging;

namespace TalroVia.Onboard.Core.Diagnostics;

/// <summary>Sends a support report about this computer's sync to TalroVia, signed with the agent token.</summary>
public sealed class DiagnosticsReporter
{
    /// <summary>
    /// Web defaults use camelCase, so AppVersion is sent as "appVersion".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IOnboardLogger _logger;

    public DiagnosticsReporter(IOnboardLogger logger) => _logger = logger;

    /// <summary>What the report holds; the token and URL only address it.</summary>
    public sealed record Input(
        string BackendUrl,
        string Token,
        string AppVersion,
        string? PayloadVersion,
        string? AgentConfigDir,
        string Status,
        string? Detail,
        string? TechnicalDetail,
        string? LastSyncUtc,
        string Vyne,
        int SyncIntervalMin,
        IReadOnlyList<string> RecentLines);

    /// <summary>True when the server accepted the report; false on any failure.</summary>
    public async Task<bool> SubmitAsync(Input input)
    {
        try
        {
            // Each report gets its own client with a 30 second timeout. A timeout throws, and the
            // catch below returns false.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // With or without a trailing slash, the base URL gives a single slash before the path.
            using var request = new HttpRequestMessage(HttpMethod.Post, input.BackendUrl.TrimEnd('/') + "/agent/v1/diagnostics")
            {
                Content = JsonContent.Create(new
                {
                    input.AppVersion,
                    input.PayloadVersion,
                    input.AgentConfigDir,
                    input.Status,
                    input.Detail,
                    input.TechnicalDetail,
                    input.LastSyncUtc,
                    input.Vyne,
                    input.SyncIntervalMin,
                    input.RecentLines,
                }, options: Json),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", input.Token);
            using var resp = await http.SendAsync(request);
            if (resp.IsSuccessStatusCode)
            {
                _logger.Info("diagnostics_sent");
                return true;
            }
            // Only the status code is logged, not the response body.
            _logger.Warn("diagnostics_refused", ((int)resp.StatusCode).ToString());
            return false;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            _logger.Warn("diagnostics_failed", ex.GetType().Name);
            return false;
        }
    }
}
