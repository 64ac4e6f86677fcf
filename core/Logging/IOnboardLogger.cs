namespace TalroVia.Onboard.Core.Logging;

/// <summary>
/// Event log of the onboarding run. Events are short names; details must never hold a secret.
/// </summary>
public interface IOnboardLogger
{
    string? Collector { get; set; }
    string? SessionId { get; set; }
    IReadOnlyList<LogEntry> Entries { get; }
    void Info(string evt, string? detail = null);
    void Warn(string evt, string? detail = null);
    void Error(string evt, string? detail = null);
}

public sealed record LogEntry(DateTimeOffset TimestampUtc, string Level, string Event, string? Detail, string? Collector, string? SessionId)
{
    public string ToLine() =>
        $"{TimestampUtc:O} {Level} {Event}" + (string.IsNullOrEmpty(Detail) ? "" : " " + Detail);
}
