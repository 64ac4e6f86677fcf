/*
 * Sends an onboarding package as one HTTP PUT of its zip file to the upload URL given by the
 * session. Progress goes straight from 0 to 1 around that request. If the request cannot be sent
 * or the server returns a non-success status, only the exception type or status code is logged,
 * and a BackendException is thrown.
 */
using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.Core.Upload;

/// <summary>PUTs the package file to the upload URL the session handed out.</summary>
public sealed class PresignedUploadService : IUploadService
{
    private readonly HttpClient _http;
    private readonly IOnboardLogger _logger;

    public PresignedUploadService(HttpClient http, IOnboardLogger logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task UploadAsync(OnboardPackage package, StartSessionResponse session, IProgress<double> progress)
    {
        progress.Report(0);
        // The file stream is the request body and must stay open until the PUT completes.
        await using var file = File.OpenRead(package.FilePath);
        using var content = new StreamContent(file);
        content.Headers.ContentType = new("application/zip");
        HttpResponseMessage resp;
        try
        {
            resp = await _http.PutAsync(session.UploadUrl, content);
        }
        catch (Exception ex)
        {
            _logger.Warn("upload_failed", ex.GetType().Name);
            throw new BackendException("The upload could not reach TalroVia.", ex);
        }
        // The response is disposed on both the success and refusal paths. Only its status code is
        // read, never its body.
        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
            {
                _logger.Warn("upload_failed", ((int)resp.StatusCode).ToString());
                throw new BackendException($"The upload was refused ({(int)resp.StatusCode}).");
            }
        }
        progress.Report(1);
    }
}
