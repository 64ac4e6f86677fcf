namespace TalroVia.Onboard.Core.Sync;

/// <summary>What the sync agent is doing, as the dashboard shows it.</summary>
public enum SyncStatus
{
    Starting,
    Connecting,
    Syncing,
    Synced,
    Reconnecting,
    /// <summary>The agent needs a connection or credentials it does not have.</summary>
    NeedsManual,
    /// <summary>Stopped to protect data: this computer's database does not match the practice.</summary>
    Paused,
    Updating,
    NotRunning,
}
