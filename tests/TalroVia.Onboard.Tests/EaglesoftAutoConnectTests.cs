/*
 * Exercises EaglesoftAutoConnect against the user ODBC file at $HOME/.odbc.ini in three stages: no
 * DSN, a detected DSN, and a connection.json that already names another DSN. The file's prior
 * content is restored in finally, or the file is deleted if it did not exist before.
 */
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Sync;
using Xunit;
using static TalroVia.Onboard.Core.Sync.EaglesoftAutoConnect;

namespace TalroVia.Onboard.Tests;

public class EaglesoftAutoConnectTests
{
    [Fact]
    public void Detection_fills_a_missing_DSN_and_recovery_rewrites_only_a_changed_one()
    {
        var ini = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".odbc.ini");
        var saved = File.Exists(ini) ? File.ReadAllText(ini) : null;
        var logger = new NullOnboardLogger();
        var dir = TestEnvironment.NewDir();
        var connection = Path.Combine(dir, "connection.json");
        try
        {
            // Stage one: an empty DSN list, so no connection.json is written and recovery finds
            // nothing.
            File.WriteAllText(ini, "");
            EnsureConnectionConfig(dir, logger);
            Assert.False(File.Exists(connection));
            Assert.Equal(RecoveryOutcome.NothingDetected, TryRecoverConnection(dir, logger).Outcome);

            // The section name is the DSN the config must record; Database points into the temp
            // folder.
            File.WriteAllText(ini, $"[Eaglesoft Test]\nDriver=SQLite3\nDatabase={Path.Combine(dir, "dentserv.db")}\n");
            EnsureConnectionConfig(dir, logger);
            Assert.Contains("\"Eaglesoft Test\"", File.ReadAllText(connection));
            Assert.Equal(RecoveryOutcome.Unchanged, TryRecoverConnection(dir, logger).Outcome);

            // Seeds a config that names a different DSN and carries a password.
            // EnsureConnectionConfig keeps it as it is. TryRecoverConnection then swaps in the
            // detected DSN and keeps the password in auth.json.
            new AgentConfigWriter(logger).WriteConnection("Eaglesoft Old", null, "reader", "db-secret", dir);
            EnsureConnectionConfig(dir, logger);
            Assert.Contains("\"Eaglesoft Old\"", File.ReadAllText(connection));

            var result = TryRecoverConnection(dir, logger);

            Assert.Equal(RecoveryOutcome.Rewritten, result.Outcome);
            Assert.Contains("\"Eaglesoft Test\"", File.ReadAllText(connection));
            Assert.Contains("db-secret", File.ReadAllText(Path.Combine(dir, "auth.json")));
        }
        finally
        {
            if (saved is null) File.Delete(ini);
            else File.WriteAllText(ini, saved);
        }
    }
}
