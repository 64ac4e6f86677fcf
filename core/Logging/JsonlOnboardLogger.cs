using System.Text.Json;

namespace TalroVia.Onboard.Core.Logging;

/// <summary>
/// Keeps every entry in memory and, when enabled, appends each one as a JSON line to a daily
/// file under the user's local app data (TalroVia/Sync/logs).
/// </summary>
public sealed class JsonlOnboardLogger : IOnboardLogger
{
    private readonly object _gate = new();
    private readonly List<LogEntry> _entries = new();
    private readonly string _appVersion;
    private readonly string? _filePath;

    public JsonlOnboardLogger(string appVersion, bool fileLoggingEnabled)
    {
        _appVersion = appVersion;
        if (fileLoggingEnabled)
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroVia", "Sync", "logs");
            // The date is fixed at construction, so a run that goes past midnight UTC keeps
            // writing to its first day's onboard-yyyyMMdd.jsonl.
            _filePath = Path.Combine(dir, $"onboard-{DateTime.UtcNow:yyyyMMdd}.jsonl");
        }
    }

    public string? Collector { get; set; }
    public string? SessionId { get; set; }

    public IReadOnlyList<LogEntry> Entries
    {
        // A copy taken under the lock lets callers enumerate while other threads keep logging.
        get { lock (_gate) return _entries.ToArray(); }
    }

    public void Info(string evt, string? detail = null) => Write("info", evt, detail);
    public void Warn(string evt, string? detail = null) => Write("warn", evt, detail);
    public void Error(string evt, string? detail = null) => Write("error", evt, detail);

    private void Write(string level, string evt, string? detail)
    {
        // Collector and SessionId are read at write time, so each entry carries the values set at
        // that moment.
        var entry = new LogEntry(DateTimeOffset.UtcNow, level, evt, detail, Collector, SessionId);
        // One lock covers the list and the file append, so lines from different threads never
        // interleave and the file order matches memory.
        lock (_gate)
        {
            _entries.Add(entry);
            if (_filePath is null) return;
            try
            {
                // The directory is created on every write, so logging resumes if it is deleted
                // during a run.
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                var line = JsonSerializer.Serialize(new
                {
                    ts = entry.TimestampUtc.ToString("O"),
                    level,
                    evt,
                    detail,
                    collector = entry.Collector,
                    sessionId = entry.SessionId,
                    appVersion = _appVersion,
                });
                File.AppendAllText(_filePath, line + Environment.NewLine);
            }
            catch (IOException)
            {
                // Logging must never take the app down; the entry stays in memory.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
