/*
 * End-to-end tests of the connect steps for each practice-software choice, each on a fresh backend
 * server and app harness. Connect sets the chosen PMS type and calls BeginSync, which must land on
 * that type's connect step. Pressing the step's button writes auth.json, connection.json and
 * config.json in the agent config folder and returns to sync, after which Synced waits for the
 * supervisor to report Synced. OldSetup lays out a previous installation's config folder with a
 * connection file and an auth file.
 */
using TalroVia.Onboard.App.ViewModels;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Provisioning;
using TalroVia.Onboard.Core.Sync;
using Xunit;
using static TalroVia.Onboard.Tests.AppHarness;
using static TalroVia.Onboard.Tests.TestEnvironment;

namespace TalroVia.Onboard.Tests.Jobs;

public class ConnectJobTests
{
    /// <summary>Leaves the wizard as signup and login do, for the chosen practice software.</summary>
    private static T Connect<T>(AppHarness app, string pms, string step) where T : StepViewModelBase
    {
        // BeginSync picks the connect step from SelectedPmsType, so the type is set first.
        app.Ctx.SelectedPmsType = pms;
        app.Ctx.BeginSync();
        Assert.Equal(step, app.Step);
        return app.Vm<T>();
    }

    /// <summary>After a connect the step restarts the agent on the new config: it syncs.</summary>
    private static Task Synced(AppHarness app) => Until(() => app.Supervisor.Status == SyncStatus.Synced);

    /// <summary>
    /// Writes config/connection.json and config/auth.json under the folder, the layout
    /// ExistingAgentConfig.FromFolder reads back later in Job9.
    /// </summary>
    private static void OldSetup(string folder, string password)
    {
        Directory.CreateDirectory(Path.Combine(folder, "config"));
        File.WriteAllText(Path.Combine(folder, "config", "connection.json"),
            """{"target":"eaglesoft","dsn":"Eaglesoft Test","dbisqlcPath":"/old/sqlanywhere/dbisqlc"}""");
        // In this $$ raw string, single braces are literal JSON and only {{password}} is
        // interpolated.
        File.WriteAllText(Path.Combine(folder, "config", "auth.json"), $$"""{"user":"dba","password":"{{password}}"}""");
    }

    [Fact]
    public async Task Job9_eaglesoft_nothing_found_then_previous_setup_password_and_browsed_folder_connect_and_sync()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        // The old install is planted in the real LocalApplicationData, so finally deletes it
        // whatever the outcome.
        var oldInstall = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "telriria");
        try
        {
            // Stage one: no DSN exists, so the step shows the not-found message and offers only
            // Browse.
            var db = Connect<ConnectDbViewModel>(app, "eaglesoft", "connect-db");
            await db.OnEnterAsync();
            Assert.True(db.IsNoPms);
            Assert.False(db.ShowPrimary);
            Assert.False(db.IsPasswordPrompt);
            Assert.Contains("couldn't find your Eaglesoft database", db.NoPmsMessage);
            Assert.False(db.UseExistingCommand.CanExecute(null));
            Assert.True(db.BrowseCommand.CanExecute(null));

            // The Eaglesoft DSN is here now: the start writes it without a password, which is no previous setup.
            using var odbc = new OdbcTestDatabase();
            Connect<ConnectDbViewModel>(app, "eaglesoft", "connect-db");
            Assert.Equal("Eaglesoft Test", JsonAt(app.ConfigDir, "connection.json", "dsn"));
            await db.OnEnterAsync();
            Assert.False(db.HasExisting);

            // An old install left its setup, with its password, where the step looks.
            OldSetup(oldInstall, "old-secret");
            // Moving back to the step and calling OnEnterAsync again re-runs detection, which now
            // finds the planted old install.
            app.Wizard.GoToKey("connect-db");
            await db.OnEnterAsync();
            Assert.False(db.IsNoPms);
            Assert.True(db.ShowPrimary);
            Assert.Contains("(Eaglesoft Test)", db.DetectedMessage);
            Assert.Contains("previous TalroVia setup", db.ExistingSummary);
            // With a previous setup offered and no password typed, the primary button stays
            // disabled until credentials are entered.
            Assert.False(db.PrimaryCommand.CanExecute(null));

            // Using the previous setup copies the old password and dbisqlcPath into this agent's
            // config, sets the connector and moves on to sync.
            db.UseExistingCommand.Execute(null);
            await Until(() => app.Step == "sync");
            Assert.Equal("old-secret", JsonAt(app.ConfigDir, "auth.json", "password"));
            Assert.Equal("Eaglesoft Test", JsonAt(app.ConfigDir, "connection.json", "dsn"));
            Assert.Equal("/old/sqlanywhere/dbisqlc", JsonAt(app.ConfigDir, "connection.json", "dbisqlcPath"));
            Assert.Equal("eaglesoft", JsonAt(app.ConfigDir, "config.json", "connector"));
            await Synced(app);

            app.Wizard.GoToKey("connect-db");
            await db.OnEnterAsync();
            // The username is trimmed before it is written, and the password field is cleared
            // after a successful connect.
            db.DbUsername = "  reader ";
            db.DbPassword = "new-secret";
            await Press(db, () => app.Step == "sync");
            Assert.Equal(("reader", "new-secret"), (JsonAt(app.ConfigDir, "auth.json", "user"), JsonAt(app.ConfigDir, "auth.json", "password")));
            Assert.Equal("", db.DbPassword);
            await Synced(app);

            // Browse: the folder picked is read, then written as "use previous setup" writes it.
            Assert.Null(ExistingAgentConfig.FromFolder(TestEnvironment.NewDir()));
            var picked = TestEnvironment.NewDir();
            OldSetup(picked, "browsed-secret");
            var cfg = ExistingAgentConfig.FromFolder(picked)!;
            // Writes every field read from the picked folder, the same way using the previous
            // setup does, then restarts the agent so it loads the new files.
            new AgentConfigWriter(new NullOnboardLogger()).WriteConnectionFull(cfg.Target, cfg.Dsn, cfg.Server, cfg.Database,
                cfg.Host, cfg.DbPort, cfg.DbisqlcPath, cfg.DbUser, cfg.DbPassword, app.Ctx.AgentConfigDir);
            app.Supervisor.Restart();
            Assert.Equal(("dba", "browsed-secret"), (JsonAt(app.ConfigDir, "auth.json", "user"), JsonAt(app.ConfigDir, "auth.json", "password")));
            await Synced(app);
        }
        finally
        {
            if (Directory.Exists(oldInstall)) Directory.Delete(oldInstall, true);
        }
    }

    [Fact]
    public async Task Job10_open_dental_api_key_selects_the_opendental_connector_and_syncs()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        var od = Connect<ConnectOpenDentalViewModel>(app, "opendental", "connect-opendental");
        // The agent starts without a key and reports NeedsManual; the test waits for that before
        // entering one.
        await Until(() => app.Supervisor.Status == SyncStatus.NeedsManual);

        // A blank key keeps the button disabled; a padded key is trimmed, stored under
        // openDental.customerKey and cleared from the field.
        od.ApiKey = "   ";
        Assert.False(od.PrimaryCommand.CanExecute(null));
        od.ApiKey = " od-customer-key ";
        await Press(od, () => app.Step == "sync");

        Assert.Equal("od-customer-key", JsonAt(app.ConfigDir, "auth.json", "openDental.customerKey"));
        Assert.Equal("opendental", JsonAt(app.ConfigDir, "config.json", "connector"));
        Assert.Equal("", od.ApiKey);
        await Synced(app);
    }

    /// <summary>Enterprise detection reads the Windows registry and Program Files: here only the desktop path runs.</summary>
    [Fact]
    public async Task Job11_dentrix_desktop_connect_selects_the_dentrix_connector_and_syncs()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        var dx = Connect<ConnectDentrixDesktopViewModel>(app, "dentrix", "connect-dentrix-desktop");
        // Detection finds no enterprise install here, so the desktop button shows and the support
        // option does not.
        await dx.OnEnterAsync();
        Assert.False(dx.IsEnterprise);
        Assert.True(dx.ShowPrimary);
        Assert.False(dx.ShowSupport);

        await Press(dx, () => app.Step == "sync");

        Assert.Equal("dentrix", JsonAt(app.ConfigDir, "config.json", "connector"));
        await Synced(app);
    }

    [Fact]
    public async Task Job12_dentrix_ascend_needs_all_three_fields_then_writes_them_and_syncs()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        var ascend = Connect<ConnectDentrixAscendViewModel>(app, "dentrix-ascend", "connect-dentrix-ascend");

        // With two of the three fields set, the button stays disabled; the third enables it and is
        // trimmed when written.
        ascend.OrganizationId = "org-4471";
        ascend.ApiKey = "ascend-key";
        Assert.False(ascend.PrimaryCommand.CanExecute(null));
        ascend.LocationId = " loc-12 ";
        await Press(ascend, () => app.Step == "sync");

        Assert.Equal(("org-4471", "loc-12", "ascend-key"), (JsonAt(app.ConfigDir, "auth.json", "dentrixAscend.organizationId"),
            JsonAt(app.ConfigDir, "auth.json", "dentrixAscend.locationId"), JsonAt(app.ConfigDir, "auth.json", "dentrixAscend.apiKey")));
        Assert.Equal("dentrix-ascend", JsonAt(app.ConfigDir, "config.json", "connector"));
        Assert.Equal("", ascend.ApiKey);
        await Synced(app);
    }
}
