/*
 * Stands in for a real upload. It reports progress 0, 0.25, 0.5, 0.75 and 1, with a 150 ms pause
 * between reports, then logs the package size. It makes no network call.
 */
using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.Core.Upload;

/// <summary>The demo upload: walks the progress from 0 to 1 and sends nothing.</summary>
public sealed class MockUploadService : IUploadService
{
    private readonly IOnboardLogger _logger;

    public MockUploadService(IOnboardLogger logger) => _logger = logger;

    public async Task UploadAsync(OnboardPackage package, StartSessionResponse session, IProgress<double> progress)
    {
        for (var step = 0; step <= 4; step++)
        {
            progress.Report(step / 4.0);
            // There is no pause after the final report of 1, so the method returns as soon as
            // progress is complete.
            if (step < 4) await Task.Delay(150);
        }
        _logger.Info("mock_upload", $"{package.PayloadSize} bytes");
    }
}
