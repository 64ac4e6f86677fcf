namespace TalroVia.Onboard.Core.Logging;

/// <summary>Drops everything; for callers that run before or without the app's logger.</summary>
public sealed class NullOnboardLogger : IOnboardLogger
{
    public string? Collector { get; set; }
    public string? SessionId { get; set; }
    public IReadOnlyList<LogEntry> Entries => Array.Empty<LogEntry>();
    public void Info(string evt, string? detail = null) { }
    public void Warn(string evt, string? detail = null) { }
    public void Error(string evt, string? detail = null) { }
}
