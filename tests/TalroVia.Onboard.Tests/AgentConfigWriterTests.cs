/*
 * Checks that each AgentConfigWriter method merges only its own keys into config.json, auth.json
 * and connection.json, keeping keys written earlier or by hand. It also checks that a prior agent
 * setup read by ExistingAgentConfig comes through a full write-back. Each test works in a fresh
 * folder from TestEnvironment.NewDir, and JsonAt reads a value back as text by a dotted path such
 * as vynePortal.username.
 */
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Provisioning;
using TalroVia.Onboard.Core.Sync;
using Xunit;
using static TalroVia.Onboard.Tests.TestEnvironment;

namespace TalroVia.Onboard.Tests;

public class AgentConfigWriterTests
{
    [Fact]
    public void Each_write_changes_its_own_keys_and_keeps_the_rest()
    {
        var dir = TestEnvironment.NewDir();
        // The hand-written logLevel must survive every write below, while this syncIntervalMin of
        // 5 is later replaced by 15.
        File.WriteAllText(Path.Combine(dir, "config.json"), """{"logLevel":"debug","syncIntervalMin":5}""");
        var writer = new AgentConfigWriter(new NullOnboardLogger());

        // The later call's values win, so apiUrl ends as api.two and agentToken as token-2, and
        // the EnsureBaseConfig(null, null) after it leaves both in place instead of clearing them.
        writer.EnsureBaseConfig("https://api.one.test", "token-1", dir);
        writer.WriteFromActivation(new ActivationResponse { ApiUrl = "https://api.two.test", AgentToken = "token-2" }, "practice-9", dir);
        writer.EnsureBaseConfig(null, null, dir);
        writer.WriteConnection("Eaglesoft DSN", "/opt/sqlanywhere/dbisqlc", "reader", "db-secret", dir);
        // Null arguments keep what the earlier call wrote: the asserts expect the new dsn but
        // still the first dbisqlcPath, user reader and password db-secret.
        writer.WriteConnection("Eaglesoft DSN 2", null, null, null, dir);
        writer.WriteVyneCreds("front desk", "vyne-secret", dir);
        writer.WriteSyncInterval(15, dir);

        Assert.Equal("debug", JsonAt(dir, "config.json", "logLevel"));
        Assert.Equal("https://api.two.test", JsonAt(dir, "config.json", "apiUrl"));
        Assert.Equal("practice-9", JsonAt(dir, "config.json", "practiceId"));
        Assert.Equal("eaglesoft", JsonAt(dir, "config.json", "connector"));
        // JsonAt compares as text, so the integer 15 reads back as "15".
        Assert.Equal("15", JsonAt(dir, "config.json", "syncIntervalMin"));
        Assert.Equal("token-2", JsonAt(dir, "auth.json", "agentToken"));
        Assert.Equal("reader", JsonAt(dir, "auth.json", "user"));
        Assert.Equal("db-secret", JsonAt(dir, "auth.json", "password"));
        Assert.Equal("front desk", JsonAt(dir, "auth.json", "vynePortal.username"));
        Assert.Equal("vyne-secret", JsonAt(dir, "auth.json", "vynePortal.password"));
        Assert.Equal("Eaglesoft DSN 2", JsonAt(dir, "connection.json", "dsn"));
        Assert.Equal("/opt/sqlanywhere/dbisqlc", JsonAt(dir, "connection.json", "dbisqlcPath"));

        // Empty Vyne credentials remove the whole vynePortal object rather than storing empty
        // strings, as the Null assert below shows.
        writer.WriteVyneCreds("", "", dir);
        // Each system-specific writer switches connector (opendental, then dentrix-ascend, then
        // dentrix for WriteDentrixDesktop), while credentials already under openDental and
        // dentrixAscend, and the database password, stay in auth.json.
        writer.WriteOpenDentalKey("customer-key", null, dir);
        Assert.Equal("opendental", JsonAt(dir, "config.json", "connector"));
        writer.WriteAscendCreds("org-1", "loc-2", "ascend-key", dir);
        Assert.Equal("dentrix-ascend", JsonAt(dir, "config.json", "connector"));
        writer.WriteDentrixDesktop(dir);

        Assert.Null(JsonAt(dir, "auth.json", "vynePortal"));
        Assert.Equal("db-secret", JsonAt(dir, "auth.json", "password"));
        Assert.Equal("customer-key", JsonAt(dir, "auth.json", "openDental.customerKey"));
        Assert.Equal("loc-2", JsonAt(dir, "auth.json", "dentrixAscend.locationId"));
        Assert.Equal("ascend-key", JsonAt(dir, "auth.json", "dentrixAscend.apiKey"));
        Assert.Equal("dentrix", JsonAt(dir, "config.json", "connector"));
        Assert.Equal("15", JsonAt(dir, "config.json", "syncIntervalMin"));
    }

    [Fact]
    public void A_previous_setup_is_read_from_its_folder_and_written_back_whole()
    {
        var old = TestEnvironment.NewDir();
        Directory.CreateDirectory(Path.Combine(old, "config"));
        File.WriteAllText(Path.Combine(old, "config", "connection.json"),
            """{"target":"sqlanywhere","server":"EAGLESOFT","database":"dentserv","host":"practice-server","port":2638}""");
        File.WriteAllText(Path.Combine(old, "config", "auth.json"), """{"user":"reader","password":"old-secret"}""");

        // FromFolder reads the config subfolder of the given root, and a folder without those
        // files gives null.
        var found = ExistingAgentConfig.FromFolder(old);

        Assert.NotNull(found);
        Assert.Equal(("sqlanywhere", "EAGLESOFT", "dentserv", "practice-server", 2638), (found.Target, found.Server, found.Database, found.Host, found.DbPort));
        Assert.Equal(("reader", "old-secret"), (found.DbUser, found.DbPassword));
        Assert.Null(ExistingAgentConfig.FromFolder(TestEnvironment.NewDir()));

        var dir = TestEnvironment.NewDir();
        File.WriteAllText(Path.Combine(dir, "connection.json"), """{"dsn":"Eaglesoft Old","dbisqlcPath":"/old/dbisqlc"}""");
        // The old connection.json has no dsn or dbisqlcPath, so those arguments carry nothing
        // here.
        new AgentConfigWriter(new NullOnboardLogger()).WriteConnectionFull(found.Target, found.Dsn, found.Server, found.Database,
            found.Host, found.DbPort, found.DbisqlcPath, found.DbUser, found.DbPassword, dir);

        // Unlike WriteConnection, this full write replaces connection.json: the dsn and
        // dbisqlcPath in the file written above are gone, while host, port and password come
        // through, and Find reads the files from dir itself.
        var again = ExistingAgentConfig.Find(dir);
        Assert.NotNull(again);
        Assert.Equal((null, "practice-server", 2638, null, "old-secret"), (again.Dsn, again.Host, again.DbPort, again.DbisqlcPath, again.DbPassword));
        Assert.Equal("eaglesoft", JsonAt(dir, "config.json", "connector"));
    }
}
