using System.Runtime.InteropServices;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.Core.Diagnostics;

/// <summary>
/// Safe, read-only checks of this computer and of the way to TalroVia. A failed check is a
/// result, never an exception.
/// </summary>
public sealed class SystemDiagnosticsService
{
    /// <summary>
    /// 500 × 1024 × 1024 = 524,288,000 bytes. Less free space than this gives a warning.
    /// </summary>
    private const long MinFreeBytes = 500L * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly IOnboardLogger _logger;

    public SystemDiagnosticsService(HttpClient http, IOnboardLogger logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>Runs every check in turn, reporting each one to <paramref name="progress"/> as it finishes.</summary>
    public async Task<DiagnosticsReport> RunAsync(DiagnosticsOptions options, IProgress<DiagnosticCheck> progress)
    {
        var report = new DiagnosticsReport { AppVersion = options.AppVersion, RanAtUtc = DateTimeOffset.UtcNow };

        // A check never throws: an exception becomes Unknown with its type name, so the later
        // checks still run.
        async Task Check(string name, Func<Task<(CheckStatus, string?)>> run)
        {
            CheckStatus status;
            string? detail;
            try
            {
                (status, detail) = await run();
            }
            catch (Exception ex)
            {
                (status, detail) = (CheckStatus.Unknown, ex.GetType().Name);
            }
            var check = new DiagnosticCheck { Name = name, Status = status, Detail = detail };
            report.Checks.Add(check);
            _logger.Info("diagnostic_check", $"{name}={status}");
            progress.Report(check);
        }

        // Checks run one after another, and the report lists them in this order.
        await Check("Operating system", () => Task.FromResult<(CheckStatus, string?)>((CheckStatus.Passed, RuntimeInformation.OSDescription)));
        // A 32-bit system is a warning, not a failure.
        await Check("64-bit system", () => Task.FromResult<(CheckStatus, string?)>(
            (Environment.Is64BitOperatingSystem ? CheckStatus.Passed : CheckStatus.Warning, RuntimeInformation.OSArchitecture.ToString())));
        await Check("Free disk space", () => Task.FromResult(FreeDisk()));
        await Check("Eaglesoft data source", () => Task.FromResult<(CheckStatus, string?)>(EaglesoftDsnResolver.Resolve() is { } dsn
            ? (CheckStatus.Passed, dsn)
            : (CheckStatus.Warning, "No Eaglesoft ODBC data source on this computer")));
        await Check("TalroVia reachable", () => Reach(options.BackendBaseUrl));
        return report;
    }

    private static (CheckStatus, string?) FreeDisk()
    {
        // This measures the drive that holds the temp folder, e.g. "C:\".
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetTempPath())!);
        var free = drive.AvailableFreeSpace;
        // Whole MiB, rounded down: 1,572,864,000 bytes shows as "1500 MB free".
        return (free >= MinFreeBytes ? CheckStatus.Passed : CheckStatus.Warning, $"{free / (1024 * 1024)} MB free");
    }

    /// <summary>Any HTTP answer means the server can be reached; no answer is a warning.</summary>
    private async Task<(CheckStatus, string?)> Reach(string baseUrl)
    {
        try
        {
            // ResponseHeadersRead returns once the headers arrive without reading the body. Any
            // status, even 404 or 500, passes.
            using var response = await _http.GetAsync(baseUrl, HttpCompletionOption.ResponseHeadersRead);
            return (CheckStatus.Passed, $"HTTP {(int)response.StatusCode}");
        }
        catch (Exception)
        {
            return (CheckStatus.Warning, "No answer from " + baseUrl);
        }
    }
}
