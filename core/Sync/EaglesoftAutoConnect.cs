using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Logging;

namespace TalroVia.Onboard.Core.Sync;

/// <summary>
/// Points the agent's connection.json at the Eaglesoft data source found on this computer, before
/// a start and again when the agent cannot reach the database.
/// </summary>
public static class EaglesoftAutoConnect
{
    public enum RecoveryOutcome
    {
        /// <summary>No Eaglesoft data source on this computer.</summary>
        NothingDetected,
        /// <summary>The saved connection already matches what was found.</summary>
        Unchanged,
        /// <summary>connection.json now points at what was found.</summary>
        Rewritten,
    }

    public sealed record RecoveryResult(RecoveryOutcome Outcome, string Detail);

    /// <summary>Writes the detected DSN and dbisqlc into connection.json when it has no DSN yet.</summary>
    public static void EnsureConnectionConfig(string dir, IOnboardLogger logger)
    {
        if (AgentConfigWriter.Read(dir, "connection.json")["dsn"]?.ToString() is { Length: > 0 }) return;
        var dsn = EaglesoftDsnResolver.Resolve();
        if (dsn is null) return;
        Write(dir, dsn, DbisqlcLocator.Find());
        logger.Info("agent_config_written", "connection.json: detected dsn " + dsn);
    }

    /// <summary>Detects again and rewrites connection.json only when what was found differs.</summary>
    public static RecoveryResult TryRecoverConnection(string dir, IOnboardLogger logger)
    {
        var dsn = EaglesoftDsnResolver.Resolve();
        if (dsn is null) return new(RecoveryOutcome.NothingDetected, "no Eaglesoft data source found");
        var dbisqlc = DbisqlcLocator.Find();
        var saved = AgentConfigWriter.Read(dir, "connection.json");
        if (saved["dsn"]?.ToString() == dsn && (dbisqlc is null || saved["dbisqlcPath"]?.ToString() == dbisqlc))
            return new(RecoveryOutcome.Unchanged, "dsn " + dsn);
        Write(dir, dsn, dbisqlc);
        logger.Info("agent_config_written", "connection.json: re-detected dsn " + dsn);
        return new(RecoveryOutcome.Rewritten, "dsn " + dsn);
    }

    private static void Write(string dir, string dsn, string? dbisqlc) =>
        AgentConfigWriter.Patch(dir, "connection.json", c =>
        {
            c["target"] = "eaglesoft";
            c["dsn"] = dsn;
            if (dbisqlc is not null) c["dbisqlcPath"] = dbisqlc;
        });
}
