/*
 * Checks DSN detection, the connection tester and the eaglesoft schema collector against
 * OdbcTestDatabase, whose DSN the tests expect to be named "Eaglesoft Test". The scan test hashes
 * the database file with SHA-256 before and after two scans, so the collector must leave it
 * byte-for-byte unchanged. Collect<T> records progress reports directly in Report, not through a
 * synchronization context as Progress<T> does, so messages can be asserted right after the await.
 */
using TalroVia.Onboard.Core.Collectors;
using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Util;
using Xunit;

namespace TalroVia.Onboard.Tests;

public class EaglesoftOdbcTests
{
    [Fact]
    public void DetectsTheEaglesoftDsnAndConnects()
    {
        using var db = new OdbcTestDatabase();

        Assert.Equal("Eaglesoft Test", EaglesoftDsnResolver.Resolve());
        Assert.Equal(PmsChoice.Eaglesoft, PmsRouter.DetectChoice());
        Assert.Equal("eaglesoft", PmsRouter.PmsTypeFor(PmsRouter.DetectChoice()));

        // Values that need escaping must not break the connection string.
        var ok = EaglesoftConnectTester.Test(db.Dsn, "dba", "p;w}=d");
        // The password contains ';', '}' and '=', which must be escaped in an ODBC connection
        // string.
        Assert.True(ok.Ok);
        Assert.Contains("Signed in", ok.Message);

        // A DSN name that is not configured must come back as a failed result with a readable
        // message; if the call threw instead, the test would fail.
        var unreachable = EaglesoftConnectTester.Test("Eaglesoft Elsewhere", null, null);
        Assert.False(unreachable.Ok);
        Assert.Contains("couldn't reach", unreachable.Message);
    }

    [Fact]
    public async Task WithoutDsnNothingIsDetectedAndTheScanSaysNoDsn()
    {
        // Creating and at once disposing an unseeded database leaves the machine in the no-DSN
        // state that the rest of this test expects.
        new OdbcTestDatabase(seed: false).Dispose();

        Assert.Null(EaglesoftDsnResolver.Resolve());
        Assert.Equal(PmsChoice.None, PmsRouter.DetectChoice());
        Assert.Null(PmsRouter.PmsTypeFor(PmsChoice.None));
        Assert.False(EaglesoftConnectTester.Test(null, null, null).Ok);

        // With mock off, the collector reports a failed result with status no_dsn and no schema.
        var result = await new CollectorFactory(new NullOnboardLogger(), mock: false).Create("eaglesoft")
            .CollectAsync(new CollectorOptions(), new Collect<string>());
        Assert.False(result.Success);
        Assert.Equal("no_dsn", result.ConnectionStatus);
        Assert.Null(result.Schema);
    }

    [Fact]
    public async Task ScanReadsTablesColumnsClaimsAndRowCountsOnly()
    {
        using var db = new OdbcTestDatabase();
        // A table name containing a space checks that identifiers are quoted. It adds one table
        // and two columns to the seed counts and holds two rows.
        db.Execute("CREATE TABLE \"claim lines\" (line_id INTEGER, amount REAL)", "INSERT INTO \"claim lines\" VALUES (1, 9.5), (2, 3)");
        var before = Hashing.Sha256File(db.FilePath);
        var collector = new CollectorFactory(new NullOnboardLogger(), mock: false).Create("eaglesoft");

        var progress = new Collect<string>();
        var counted = await collector.CollectAsync(new CollectorOptions { IncludeRowCounts = true, Uid = "dba", Pwd = "sql" }, progress);
        Assert.True(counted.Success, counted.Message);
        Assert.Equal("ok", counted.ConnectionStatus);
        Assert.Equal(OdbcTestDatabase.SeedTables + 1, counted.Schema!.TableCount);
        Assert.Equal(OdbcTestDatabase.SeedColumns + 2, counted.Schema.ColumnCount);
        Assert.True(counted.Schema.ClaimsRelatedTablesFound);
        // RowCount is filled only when IncludeRowCounts is set; the plain scan below expects null
        // for every table while reporting the same column count.
        var rows = counted.Schema.Tables.ToDictionary(t => t.Name, t => t.RowCount);
        Assert.Equal(3, rows["patient"]);
        Assert.Equal(2, rows["claim lines"]);
        Assert.Contains("Reading table claims", progress.Items);

        var plain = await collector.CollectAsync(new CollectorOptions(), new Collect<string>());
        Assert.Equal(counted.Schema.ColumnCount, plain.Schema!.ColumnCount);
        Assert.All(plain.Schema.Tables, t => Assert.Null(t.RowCount));
        // The hash matches only if neither scan wrote to the database file.
        Assert.Equal(before, Hashing.Sha256File(db.FilePath));
    }
}

/// <summary>Keeps every reported value, in order, at the moment it is reported.</summary>
internal sealed class Collect<T> : IProgress<T>
{
    public List<T> Items { get; } = new();
    public void Report(T value) => Items.Add(value);
}
