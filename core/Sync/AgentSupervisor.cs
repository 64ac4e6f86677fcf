using System.Diagnostics;
using System.Globalization;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Provisioning;

namespace TalroVia.Onboard.Core.Sync;

/// <summary>
/// Runs the sync agent (in its own folder, with <c>--config &lt;ConfigDir&gt;</c>) and follows its
/// status. The agent writes one line per event on its output; other lines are only kept in
/// <see cref="RecentLines"/>:
/// <code>
/// status &lt;SyncStatus name&gt; [message]   what it is doing, with a message for the practice
/// progress &lt;0..1&gt; &lt;step&gt;              how far the current sync is
/// synced &lt;ISO 8601 time&gt;               a sync finished
/// vyne &lt;VyneStatus name&gt;                the clearinghouse login's state
/// version &lt;version&gt;                    the agent's version, sent with its payloads
/// error connection &lt;detail&gt;           the practice database cannot be reached
/// error &lt;detail&gt;                       anything else that went wrong
/// </code>
/// The line "sync" on the agent's input asks for a sync now. While an update runs the status
/// stays Updating.
/// </summary>
public sealed class AgentSupervisor(AgentPaths paths, IOnboardLogger logger)
{
    private readonly object _gate = new();
    private readonly Queue<string> _recent = new();
    private Process? _process;
    private bool _updating;
    private bool _shutDown;
    private SyncStatus _status = SyncStatus.NotRunning;
    private string? _detail;
    private string? _updateMessage;

    public event Action? Changed;
    /// <summary>The agent reported that it cannot reach the practice database.</summary>
    public event Action? ConnectionFailed;

    public SyncStatus Status => _updating ? SyncStatus.Updating : _status;
    public string? DetailMessage => _updating ? _updateMessage : _detail;
    public string? TechnicalDetail { get; private set; }
    public DateTimeOffset? LastSyncUtc { get; private set; }
    public string? PayloadVersion { get; private set; }
    public VyneStatus Vyne { get; private set; }
    public double? SyncProgress { get; private set; }
    public string? SyncStep { get; private set; }
    public double? UpdateProgress { get; private set; }
    public string? UpdateStep { get; private set; }

    public IReadOnlyList<string> RecentLines
    {
        get { lock (_gate) return _recent.ToArray(); }
    }

    /// <summary>Starts the agent unless it runs already, an update is under way or the app is closing.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_process is not null || _updating || _shutDown) return;
            if (!File.Exists(paths.ExecutablePath))
            {
                SetStatus(SyncStatus.NotRunning, "The sync engine isn't installed yet. Reinstall TalroVia Sync or contact support.");
                logger.Warn("agent_missing", paths.ExecutablePath);
            }
            else
            {
                var psi = new ProcessStartInfo(paths.ExecutablePath)
                {
                    WorkingDirectory = paths.Root,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                psi.ArgumentList.Add("--config");
                psi.ArgumentList.Add(paths.ConfigDir);
                var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
                process.OutputDataReceived += (_, e) => { if (e.Data is not null) OnLine(process, e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Remember(e.Data); };
                process.Exited += (_, _) => OnExited(process);
                TechnicalDetail = null;
                SetStatus(SyncStatus.Starting, null);
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                _process = process;
                logger.Info("agent_started");
            }
        }
        Changed?.Invoke();
    }

    /// <summary>Stops the agent and waits for it to end.</summary>
    public void Stop()
    {
        Process? process;
        lock (_gate)
        {
            process = _process;
            _process = null;
            SetStatus(SyncStatus.NotRunning, "Syncing is stopped.");
        }
        if (process is not null)
        {
            try
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
                // It had already ended.
            }
            process.Dispose();
        }
        Changed?.Invoke();
    }

    public void Restart()
    {
        Stop();
        Start();
    }

    /// <summary>Stops the agent for good: the app is closing.</summary>
    public void Shutdown()
    {
        lock (_gate) _shutDown = true;
        Stop();
    }

    /// <summary>Asks the running agent to sync now.</summary>
    public void SyncNow()
    {
        lock (_gate)
        {
            try { _process?.StandardInput.WriteLine("sync"); }
            catch (IOException) { }
        }
    }

    /// <summary>Shows Updating with the message until <see cref="EndUpdate"/>.</summary>
    public void BeginUpdate(string message)
    {
        lock (_gate)
        {
            _updating = true;
            _updateMessage = message;
            UpdateProgress = null;
            UpdateStep = null;
        }
        Changed?.Invoke();
    }

    public void ReportUpdateProgress(double progress, string step)
    {
        UpdateProgress = progress;
        UpdateStep = step;
        Changed?.Invoke();
    }

    public void EndUpdate()
    {
        lock (_gate)
        {
            _updating = false;
            UpdateProgress = null;
            UpdateStep = null;
        }
        Changed?.Invoke();
    }

    private void OnLine(Process process, string line)
    {
        var connectionFailed = false;
        lock (_gate)
        {
            if (!ReferenceEquals(process, _process)) return;
            Remember(line);
            var parts = line.Split(' ', 2, StringSplitOptions.TrimEntries);
            var rest = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "status" when Enum.TryParse<SyncStatus>(Word(rest, out var message), true, out var status):
                    SetStatus(status, message);
                    break;
                case "progress" when double.TryParse(Word(rest, out var step), CultureInfo.InvariantCulture, out var p):
                    SyncProgress = p;
                    SyncStep = step;
                    break;
                case "synced" when DateTimeOffset.TryParse(rest, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at):
                    LastSyncUtc = at.ToUniversalTime();
                    TechnicalDetail = null;
                    SetStatus(SyncStatus.Synced, null);
                    break;
                case "vyne" when Enum.TryParse<VyneStatus>(rest, true, out var vyne):
                    Vyne = vyne;
                    break;
                case "version":
                    PayloadVersion = rest;
                    break;
                case "error" when Word(rest, out var detail) == "connection":
                    TechnicalDetail = detail;
                    SetStatus(SyncStatus.Reconnecting, "We can't reach your practice database right now. Retrying…");
                    connectionFailed = true;
                    break;
                case "error":
                    TechnicalDetail = rest;
                    break;
                default:
                    return;
            }
        }
        Changed?.Invoke();
        if (connectionFailed) ConnectionFailed?.Invoke();
    }

    private void OnExited(Process process)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(process, _process)) return;
            _process = null;
            SetStatus(SyncStatus.NotRunning, "The sync engine stopped. Restart TalroVia Sync to resume syncing.");
            logger.Warn("agent_exited", "code " + process.ExitCode);
        }
        process.Dispose();
        Changed?.Invoke();
    }

    private void SetStatus(SyncStatus status, string? detail)
    {
        _status = status;
        _detail = detail;
        if (status is not (SyncStatus.Connecting or SyncStatus.Syncing))
        {
            SyncProgress = null;
            SyncStep = null;
        }
    }

    private void Remember(string line)
    {
        lock (_gate)
        {
            _recent.Enqueue(line);
            while (_recent.Count > 50) _recent.Dequeue();
        }
    }

    /// <summary>The first word of text; the remainder (or null) goes to rest.</summary>
    private static string Word(string text, out string? rest)
    {
        var parts = text.Split(' ', 2, StringSplitOptions.TrimEntries);
        rest = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null;
        return parts[0];
    }
}
