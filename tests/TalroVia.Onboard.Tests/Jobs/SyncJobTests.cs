/*
 * Drives the signed-in dashboard view model end to end against a local backend server, a test ODBC
 * data source and the harness's agent supervisor. Each job is checked through the view model's
 * text and commands and through the JSON files written to the config folder. Every test starts its
 * own server and harness, then signs in through the login step. The agent runs in the background
 * and status changes arrive later, so the tests poll with Until before asserting. Config written
 * before SignIn is what the agent finds when login starts it, which is how tests choose between
 * Synced and NeedsManual.
 */
using System.IO.Compression;
using System.Text.Json;
using TalroVia.Onboard.App.Mvvm;
using TalroVia.Onboard.App.ViewModels;
using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.State;
using TalroVia.Onboard.Core.Sync;
using TalroVia.Onboard.Core.Updates;
using TalroVia.Onboard.Core.Util;
using Xunit;
using static TalroVia.Onboard.Tests.AppHarness;
using static TalroVia.Onboard.Tests.TestEnvironment;

namespace TalroVia.Onboard.Tests.Jobs;

/// <summary>
/// The dashboard jobs. SyncViewModel.OnEnterAsync names WPF types, so it cannot run here and the
/// saved state it loads stays unread: where a job needs that state (rebind, diagnostics) or lives
/// in App (connection recovery), the test makes the same Core calls the method makes.
/// </summary>
public class SyncJobTests
{
    /// <summary>
    /// Discards all log output; every Core object built directly in these tests shares it, and no
    /// assertion reads a log through it.
    /// </summary>
    private static readonly NullOnboardLogger Log = new();

    /// <summary>The owner logs in (top-right link) and lands on the dashboard with the agent started.</summary>
    private static async Task<SyncViewModel> SignIn(AppHarness app, BackendServer server)
    {
        // Jumps the wizard straight to the login step, skipping earlier steps, and signs in with
        // the server's own owner credentials.
        app.Wizard.GoToKey("login");
        var login = app.Vm<LoginViewModel>();
        login.Email = server.OwnerEmail;
        login.Password = server.OwnerPassword;
        // Press only completes once the wizard reports the sync step, so the view model fetched
        // next is the dashboard's.
        await Press(login, () => app.Step == "sync");
        return app.Vm<SyncViewModel>();
    }

    /// <summary>
    /// Starts the command, then polls until it reports it can execute again; callers read the
    /// status text right after this returns.
    /// </summary>
    private static Task Click(AsyncRelayCommand command)
    {
        command.Execute(null);
        return Until(() => command.CanExecute(null));
    }

    [Fact]
    public async Task Job13_dashboard_follows_the_agent_to_a_finished_sync_and_sync_now_runs_another()
    {
        await using var server = await BackendServer.StartAsync();
        using var db = new OdbcTestDatabase();
        using var app = Start(server.BaseUrl);
        // Writes a working connection to the test DSN before sign-in, so the agent started by
        // login can reach Synced instead of stopping at NeedsManual.
        new AgentConfigWriter(Log).WriteConnection(db.Dsn, null, "dba", "db-pw", app.ConfigDir);
        var sync = await SignIn(app, server);

        await Until(() => sync.Status == SyncStatus.Synced);
        // The title, headline and detail are compared as one tuple, so a failure shows all three
        // together.
        Assert.Equal(("You're connected", "Up to date", "Your dashboard is current."), (sync.Title, sync.StatusHeadline, sync.StatusDetail));
        Assert.StartsWith("Last synced", sync.LastSyncText);
        Assert.Equal("Auto sync in 5 min", sync.NextSyncText);
        Assert.False(sync.ShowFirstSyncHint);

        // Keeps the first automatic sync's time; Sync now must produce a strictly later one,
        // proving a second sync ran.
        var first = app.Supervisor.LastSyncUtc;
        Assert.True(sync.SyncNowCommand.CanExecute(null));
        sync.SyncNowCommand.Execute(null);
        await Until(() => app.Supervisor.LastSyncUtc > first);
    }

    [Fact]
    public async Task Job14_settings_database_tests_and_saves_the_login_and_an_empty_password_keeps_it()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        var sync = await SignIn(app, server);
        // No connection was written, so the agent stops for the owner and the badge asks for a
        // database password.
        await Until(() => sync.Status == SyncStatus.NeedsManual);
        Assert.Equal(("Finish connecting your software", "Needs password"), (sync.StatusHeadline, sync.DbBadgeText));

        // No data source yet: nothing is saved and the typed password stays.
        sync.Section = SyncSection.Settings;
        sync.DbPassword = "db-pw";
        sync.DbPasswordTouched = true;
        sync.SaveDbCommand.Execute(null);
        // With no data source on the machine, saving fails with an error and leaves the typed
        // password in the box.
        Assert.Equal((CheckStatus.Error, "db-pw"), (sync.StatusKind, sync.DbPassword));

        // The next visit detects the data source that appeared since.
        using var db = new OdbcTestDatabase();
        // Leaving Settings and coming back makes the form look again, and it now sees the DSN the
        // test database registered.
        sync.Section = SyncSection.Status;
        sync.Section = SyncSection.Settings;
        sync.DbUsername = "reader";
        sync.DbPassword = "db-pw";
        sync.DbPasswordTouched = true;
        // Re-issues the connection test on each poll until the badge reads Connected, since one
        // test may finish before detection has caught up.
        await Until(() => { if (sync.DbBadgeText != "Connected") sync.TestDbConnectionCommand.Execute(null); return sync.DbBadgeText == "Connected"; });
        Assert.Equal(CheckStatus.Success, sync.StatusKind);

        sync.SaveDbCommand.Execute(null);
        // The message is set as soon as Save runs; the agent's connection is awaited separately
        // below.
        Assert.Equal("Saved. Connecting to your Eaglesoft database…", sync.StatusMessage);
        await Until(() => sync.Status == SyncStatus.Synced);

        sync.Section = SyncSection.Status;
        sync.Section = SyncSection.Settings;
        // After reload the form shows the saved user name, but the password box comes back empty.
        Assert.Equal(("reader", ""), (sync.DbUsername, sync.DbPassword));
        sync.DbPasswordTouched = true;
        // Saving with the password marked touched yet empty keeps the stored password, as the
        // auth.json check below confirms.
        sync.SaveDbCommand.Execute(null);
        Assert.Equal("Database settings saved.", sync.StatusMessage);
        // JsonAt follows the dotted key path inside the file and returns the value as text.
        Assert.Equal(("reader", "db-pw"), (JsonAt(app.ConfigDir, "auth.json", "user"), JsonAt(app.ConfigDir, "auth.json", "password")));
        Assert.Equal(db.Dsn, JsonAt(app.ConfigDir, "connection.json", "dsn"));
    }

    [Fact]
    public async Task Job15_vyne_login_is_saved_verified_by_the_agent_tested_and_removed()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        var sync = await SignIn(app, server);
        sync.Section = SyncSection.Settings;
        Assert.Equal("Not connected", sync.VyneBadgeText);

        sync.VyneUsername = "front desk";
        sync.VynePassword = "vyne-pw";
        // Saves the portal login for the agent to verify.
        sync.SaveVyneCommand.Execute(null);
        Assert.Equal("Saved. Verifying your Vyne login…", sync.StatusMessage);
        // The username is on disk as soon as Save returns; the agent's verification comes later,
        // hence the wait on the badge.
        Assert.Equal("front desk", JsonAt(app.ConfigDir, "auth.json", "vynePortal.username"));
        await Until(() => sync.VyneBadgeText == "Connected");
        Assert.Equal("Vyne connected", sync.VyneStatusText);

        // Only the immediate message is checked; the test's result arrives later and is not
        // awaited.
        sync.TestVyneLoginCommand.Execute(null);
        Assert.Equal("Testing your Vyne login — this can take a moment.", sync.StatusMessage);

        sync.RemoveVyneCommand.Execute(null);
        // Removing deletes the whole vynePortal object, not just its fields, so the lookup finds
        // nothing there.
        Assert.Null(JsonAt(app.ConfigDir, "auth.json", "vynePortal"));
        await Until(() => sync.VyneBadgeText == "Not connected");
    }

    [Fact]
    public async Task Job16_interval_is_saved_to_the_agent_config_and_a_diagnostics_report_reaches_the_server()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        var sync = await SignIn(app, server);
        sync.Section = SyncSection.Settings;
        // The form starts from the agent config's interval, 5 minutes in a fresh config.
        Assert.Equal("5", sync.SyncIntervalText);

        sync.SyncIntervalText = "15";
        sync.SaveIntervalCommand.Execute(null);
        Assert.Equal("Sync frequency saved. Every 15 min.", sync.StatusMessage);
        // The number in config.json comes back as the text "15" through JsonAt.
        Assert.Equal("15", JsonAt(app.ConfigDir, "config.json", "syncIntervalMin"));

        // ReportDiagnosticsCommand's call, with the saved state's token and API URL.
        await Until(() => sync.Status == SyncStatus.NeedsManual);
        // Reads the state file that signing in saved; the per-user folders point into the test
        // root, so this is the test's own copy.
        var state = new OnboardStateStore().Load()!;
        // sent is true only when the server accepts the report; the arguments repeat the dashboard
        // command's call with the saved token and API URL.
        var sent = await new DiagnosticsReporter(Log).SubmitAsync(new(state.ApiUrl!, state.AgentToken!, app.Config.AppVersion,
            app.Supervisor.PayloadVersion, app.ConfigDir, sync.Status.ToString(), app.Supervisor.DetailMessage,
            sync.TechnicalDetail, null, sync.VyneState.ToString(), 15, app.Supervisor.RecentLines));
        Assert.True(sent);
        // The server's store is new for each test, so exactly one report is expected, filed under
        // the practice id.
        var (practiceId, report) = Assert.Single(server.Store.Reports);
        Assert.Equal(state.PracticeId, practiceId);
        Assert.Equal("NeedsManual", report.GetProperty("status").GetString());
        // The supervisor's recent lines travel in the report, including the agent's line about the
        // portal login state.
        Assert.Contains("vyne NotConfigured", report.GetProperty("recentLines").EnumerateArray().Select(l => l.GetString()));
    }

    [Fact]
    public async Task Job17_agent_update_is_refused_on_a_wrong_hash_applied_on_the_right_one_and_the_app_installer_is_verified()
    {
        // The server serves downloads and version.json from this folder, so the test rewrites the
        // files between checks.
        var updates = TestEnvironment.NewDir();
        await using var server = await BackendServer.StartAsync(updates);
        using var app = Start(server.BaseUrl);
        var sync = await SignIn(app, server);
        using (var zip = ZipFile.Open(Path.Combine(updates, "agent.zip"), ZipArchiveMode.Create))
        {
            // A minimal agent package: a version file and an empty config, enough to change the
            // reported version.
            foreach (var (name, text) in new[] { ("version.txt", "1.1.0"), ("config/config.json", "{}") })
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        }
        // Hash of the real zip; a manifest with any other value must be refused.
        var sha = Hashing.Sha256File(Path.Combine(updates, "agent.zip"));
        File.WriteAllBytes(Path.Combine(updates, "setup.exe"), [1, 2, 3]);
        // Rewrites the manifest for each check; shell is null when no app installer is listed.
        void Manifest(string agentSha, object? shell = null) => File.WriteAllText(Path.Combine(updates, "version.json"), JsonSerializer.Serialize(new
        {
            agent = new { version = "1.1.0", url = server.BaseUrl + "/downloads/agent.zip", sha256 = agentSha, notes = "Faster syncs" },
            shell,
        }));
        const string failed = "Could not update right now. It'll try again automatically.";

        // Wrong agent hash: the update is refused and the installed version stays 1.0.0.
        Manifest(Hashing.Sha256Hex("something else"));
        await Click(sync.CheckUpdatesCommand);
        Assert.Equal((CheckStatus.Error, failed), (sync.StatusKind, sync.StatusMessage));
        Assert.Equal("1.0.0", app.Paths.Version);

        Manifest(sha);
        await Click(sync.CheckUpdatesCommand);
        Assert.Equal("Updated to the latest version.", sync.StatusMessage);
        Assert.Equal("1.1.0", app.Paths.Version);
        // The packaged config is empty, yet the existing apiUrl in config.json survives the
        // update.
        Assert.Equal(server.BaseUrl, JsonAt(app.ConfigDir, "config.json", "apiUrl"));
        // The supervisor reports the new payload version only after the agent runs from the
        // updated files.
        await Until(() => app.Supervisor.PayloadVersion == "1.1.0");

        // A newer app installer whose hash does not match: refusal must neither leave the status
        // at Updating nor leave the installer in the temp folder.
        Manifest(sha, new { version = "99.0.0", url = server.BaseUrl + "/downloads/setup.exe", sha256 = Hashing.Sha256Hex("other") });
        await Click(sync.CheckUpdatesCommand);
        Assert.Equal(failed, sync.StatusMessage);
        Assert.NotEqual(SyncStatus.Updating, sync.Status);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "TalroVia-Sync-Setup-99.0.0.exe")));

        // Agent already at 1.1.0 and no installer listed, so the check finds nothing to do and
        // reports success.
        Manifest(sha);
        await Click(sync.CheckUpdatesCommand);
        Assert.Equal((CheckStatus.Success, "You're on the latest version."), (sync.StatusKind, sync.StatusMessage));

        // The App's timed check applies a newer agent after Sign out: the stopped agent stays stopped.
        sync.SignOutCommand.Execute(null);
        // Applied directly after sign-out stopped the supervisor; the update must not start it
        // again.
        await app.Ctx.Updates!.ApplyAgentUpdateAsync(new UpdateItem { Url = server.BaseUrl + "/downloads/agent.zip", Sha256 = sha }, app.Supervisor);
        Assert.Equal(SyncStatus.NotRunning, app.Supervisor.Status);
    }

    [Fact]
    public async Task Job18_database_mismatch_pauses_until_the_owner_rebinds_with_the_dashboard_password()
    {
        await using var server = await BackendServer.StartAsync();
        // Flags the owner's practice before the agent starts, so the server reports a database
        // mismatch once the agent contacts it.
        lock (server.Store) server.Store.PracticeByEmail(server.OwnerEmail)!.DatabaseMismatch = true;
        using var app = Start(server.BaseUrl);
        new AgentConfigWriter(Log).WriteDentrixDesktop(app.ConfigDir);
        var sync = await SignIn(app, server);

        await Until(() => sync.IsMismatch);
        Assert.Equal(("Syncing paused", "Wrong practice detected"), (sync.Title, sync.StatusHeadline));

        // RebindCommand's calls: rebind with the saved owner email, restart only when confirmed.
        var email = new OnboardStateStore().Load()!.OwnerEmail;
        // A wrong password is refused with a message for the owner, and the mismatch stays.
        var wrong = await app.Ctx.Backend.AgentRebindAsync(new AgentRebindRequest { Email = email, Password = "maple" });
        Assert.Equal((false, "That password doesn't match your TalroVia dashboard."), (wrong.Ok, wrong.Error));
        var right = await app.Ctx.Backend.AgentRebindAsync(new AgentRebindRequest { Email = email, Password = server.OwnerPassword });
        Assert.True(right.Ok);
        // Restart is issued only after a confirmed rebind; the restarted agent then syncs and the
        // mismatch flag clears.
        app.Supervisor.Restart();
        await Until(() => sync.Status == SyncStatus.Synced);
        Assert.False(sync.IsMismatch);
    }

    [Fact]
    public async Task Job19_quit_asks_the_app_to_end_and_sign_out_stops_the_agent_and_forgets_the_practice()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        var sync = await SignIn(app, server);
        await Until(() => sync.Status == SyncStatus.NeedsManual);
        var quits = 0;
        // Counts quit requests instead of ending the process.
        app.Ctx.QuitRequested = () => quits++;

        sync.QuitCommand.Execute(null);
        Assert.Equal(1, quits);

        sync.SignOutCommand.Execute(null);
        // Sign out returns the wizard to the trial step, stops the agent, deletes the saved state
        // file and clears the activation.
        Assert.Equal("trial", app.Step);
        Assert.Equal((SyncStatus.NotRunning, "Paused"), (sync.Status, sync.StatusHeadline));
        Assert.False(File.Exists(OnboardStateStore.DefaultPath()));
        Assert.Null(app.Ctx.Session.Activation);
    }

    [Fact]
    public async Task Job20_a_connection_failure_re_detects_the_database_and_the_restarted_agent_syncs()
    {
        await using var server = await BackendServer.StartAsync();
        using var db = new OdbcTestDatabase();
        using var app = Start(server.BaseUrl);
        // Names a DSN that is not registered, so the agent's first connection fails and raises
        // ConnectionFailed.
        new AgentConfigWriter(Log).WriteConnection("Eaglesoft Old", null, "dba", "db-pw", app.ConfigDir);
        var failures = 0;
        // As App.OnConnectionFailed: re-detect off the agent's thread, restart only when rewritten.
        app.Supervisor.ConnectionFailed += () =>
        {
            // Interlocked because the handler runs on the agent's thread while the test reads the
            // count.
            Interlocked.Increment(ref failures);
            _ = Task.Run(() =>
            {
                // Only a Rewritten outcome restarts the agent; any other outcome leaves it
                // stopped.
                if (EaglesoftAutoConnect.TryRecoverConnection(app.ConfigDir, Log).Outcome == EaglesoftAutoConnect.RecoveryOutcome.Rewritten)
                    app.Supervisor.Restart();
            });
        };
        var sync = await SignIn(app, server);

        await Until(() => sync.Status == SyncStatus.Synced);
        // Exactly one failure: after recovery rewrote the DSN, the restarted agent connected.
        Assert.Equal(1, failures);
        Assert.Equal(db.Dsn, JsonAt(app.ConfigDir, "connection.json", "dsn"));
        // Recovery changes the DSN but keeps the stored password.
        Assert.Equal("db-pw", JsonAt(app.ConfigDir, "auth.json", "password"));
    }
}
