namespace TalroVia.Onboard.Core.Models;

public sealed class DiagnosticsOptions
{
    public string AppVersion { get; init; } = "";
    /// <summary>
    /// This is fetched with GET. Any HTTP answer counts as reachable.
    /// </summary>
    public string BackendBaseUrl { get; init; } = "";
}

public sealed class DiagnosticCheck
{
    public string Name { get; init; } = "";
    public CheckStatus Status { get; init; }
    public string? Detail { get; init; }
}

public sealed class DiagnosticsReport
{
    public string AppVersion { get; init; } = "";
    public DateTimeOffset RanAtUtc { get; init; }
    /// <summary>
    /// Checks are listed in the order they ran.
    /// </summary>
    public List<DiagnosticCheck> Checks { get; init; } = new();
}
