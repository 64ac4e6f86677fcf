using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Provisioning;
using TalroVia.Onboard.Core.Sync;
using Xunit;

namespace TalroVia.Onboard.Tests;

public class AgentSupervisorTests
{
    [Fact]
    public async Task Follows_the_agent_through_setup_syncs_an_update_pause_a_connection_failure_and_stop()
    {
        var paths = AgentInstall.Into(TestEnvironment.NewDir(), "2.1.0");
        var writer = new AgentConfigWriter(new NullOnboardLogger());
        // With an hour-long interval, the agent's wait ends early only on SyncNow or a restart, so
        // every later sync in this test comes from one of those.
        writer.WriteSyncInterval(60, paths.ConfigDir);
        writer.WriteOpenDentalKey("", null, paths.ConfigDir);
        var supervisor = new AgentSupervisor(paths, new NullOnboardLogger());
        var changes = 0;
        var failures = 0;
        supervisor.Changed += () => Interlocked.Increment(ref changes);
        supervisor.ConnectionFailed += () => Interlocked.Increment(ref failures);
        try
        {
            supervisor.Start();
            await AppHarness.Until(() => supervisor.Status == SyncStatus.NeedsManual, seconds: 30);
            Assert.Contains("Open Dental", supervisor.DetailMessage);

            // The agent's switch has no case for connector dentrix, so it checks no credentials
            // and opens no ODBC source, going on to Syncing and synced.
            writer.WriteDentrixDesktop(paths.ConfigDir);
            supervisor.Restart();
            await AppHarness.Until(() => supervisor.Status == SyncStatus.Synced, seconds: 30);
            var first = supervisor.LastSyncUtc;
            Assert.NotNull(first);
            // This comes from the version line the agent prints from the version.txt that
            // AgentInstall wrote.
            Assert.Equal("2.1.0", supervisor.PayloadVersion);
            Assert.Equal(VyneStatus.NotConfigured, supervisor.Vyne);
            Assert.Contains("status Syncing", supervisor.RecentLines);
            // The progress lines reached 1.0 before synced, yet the supervisor holds no progress
            // once the sync has finished.
            Assert.Null(supervisor.SyncProgress);

            // The interval is an hour, so only SyncNow brings the next sync.
            writer.WriteVyneCreds("front desk", "vyne-pw", paths.ConfigDir);
            supervisor.SyncNow();
            await AppHarness.Until(() => supervisor.LastSyncUtc > first, seconds: 30);
            Assert.Equal(VyneStatus.Connected, supervisor.Vyne);

            // During an update, a finished sync still moves LastSyncUtc, but Status, DetailMessage
            // and UpdateProgress keep what BeginUpdate and ReportUpdateProgress set until
            // EndUpdate.
            supervisor.BeginUpdate("Updating the sync engine.");
            supervisor.ReportUpdateProgress(0.4, "Downloading…");
            var second = supervisor.LastSyncUtc;
            supervisor.SyncNow();
            await AppHarness.Until(() => supervisor.LastSyncUtc > second, seconds: 30);
            Assert.Equal(SyncStatus.Updating, supervisor.Status);
            Assert.Equal("Updating the sync engine.", supervisor.DetailMessage);
            Assert.Equal(0.4, supervisor.UpdateProgress);
            supervisor.EndUpdate();
            Assert.Equal(SyncStatus.Synced, supervisor.Status);
            Assert.Null(supervisor.UpdateProgress);

            // The agent opens ODBC only for connector eaglesoft, so this write must switch the
            // connector; the named DSN doesn't exist, so the agent prints error connection with
            // the driver's message, which the supervisor turns into Reconnecting and a
            // ConnectionFailed event.
            writer.WriteConnection("Eaglesoft Missing", null, "dba", "db-pw", paths.ConfigDir);
            supervisor.Restart();
            await AppHarness.Until(() => failures > 0, seconds: 30);
            Assert.Equal(SyncStatus.Reconnecting, supervisor.Status);
            Assert.Contains("not found", supervisor.TechnicalDetail);

            supervisor.Stop();
            Assert.Equal(SyncStatus.NotRunning, supervisor.Status);
            // After Stop there is no agent to signal, and this call must simply return.
            supervisor.SyncNow();
            Assert.True(changes > 5);
        }
        finally
        {
            supervisor.Shutdown();
        }
    }

    [Fact]
    public void A_missing_agent_is_a_status_with_a_message()
    {
        var supervisor = new AgentSupervisor(new AgentPaths(TestEnvironment.NewDir()), new NullOnboardLogger());
        var changed = false;
        supervisor.Changed += () => changed = true;

        // With no executable where AgentPaths points, Start returns at once with NotRunning and
        // has already raised Changed, so the asserts need no wait.
        supervisor.Start();

        Assert.Equal(SyncStatus.NotRunning, supervisor.Status);
        Assert.Contains("isn't installed", supervisor.DetailMessage);
        Assert.True(changed);
    }
}
