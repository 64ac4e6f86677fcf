using System.Data;
using System.Data.Odbc;
using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.Core.Collectors;

/// <summary>
/// Reads the Eaglesoft database's schema over its ODBC data source: tables, columns and, when
/// asked, row counts. Reads only.
/// </summary>
public sealed class EaglesoftOdbcCollector : ICollector
{
    private readonly IOnboardLogger _logger;

    public EaglesoftOdbcCollector(IOnboardLogger logger) => _logger = logger;

    /// <summary>
    /// ODBC calls block, so the whole read runs on the thread pool rather than the caller's thread.
    /// </summary>
    public Task<CollectorResult> CollectAsync(CollectorOptions options, IProgress<string> progress) =>
        Task.Run(() => Collect(options, progress));

    private CollectorResult Collect(CollectorOptions options, IProgress<string> progress)
    {
        // This is checked before connecting, so a missing data source reports "no_dsn" and not a
        // generic error.
        var dsn = EaglesoftDsnResolver.Resolve();
        if (dsn is null)
            return Failed("no_dsn", "We couldn't find Eaglesoft's database connection on this computer.");

        try
        {
            progress.Report("Connecting to the Eaglesoft database");
            using var conn = new OdbcConnection(EaglesoftConnectTester.ConnectionString(dsn, options.Uid, options.Pwd));
            conn.Open();

            var tables = new List<TableInfo>();
            foreach (DataRow t in conn.GetSchema("Tables").Rows)
            {
                // The Tables schema also lists views and system tables. Only rows typed TABLE are
                // kept.
                if (!string.Equals(t["TABLE_TYPE"] as string, "TABLE", StringComparison.OrdinalIgnoreCase)) continue;
                var schema = t["TABLE_SCHEM"] as string;
                var name = (string)t["TABLE_NAME"];
                progress.Report($"Reading table {name}");

                // Restrictions are catalog, schema, table and column, and a null column means all
                // of them. ODBC treats the table name as a search pattern, so the exact-name
                // filter drops columns of other tables that match it.
                var columns = conn.GetSchema("Columns", new[] { t["TABLE_CAT"] as string, schema, name, null }).Rows
                    .Cast<DataRow>()
                    .Where(c => (string)c["TABLE_NAME"] == name)
                    .Select(c => new ColumnInfo { Name = (string)c["COLUMN_NAME"], DataType = c["TYPE_NAME"] as string ?? "" })
                    .ToList();
                tables.Add(new TableInfo
                {
                    Name = name,
                    Columns = columns,
                    RowCount = options.IncludeRowCounts ? CountRows(conn, schema, name) : null,
                });
            }

            _logger.Info("schema_read", $"tables={tables.Count}");
            return new CollectorResult { Success = true, ConnectionStatus = "ok", Schema = SchemaOf(tables) };
        }
        catch (OdbcException ex) when (EaglesoftConnectTester.IsLoginRefused(ex))
        {
            _logger.Warn("schema_login_refused", ex.Message);
            return Failed("denied", "The Eaglesoft database refused the login. Enter a read-only database user and password.");
        }
        catch (Exception ex)
        {
            _logger.Error("schema_read_failed", ex.Message);
            return Failed("error", "We couldn't read the Eaglesoft database. Make sure Eaglesoft's database is running, then try again.");
        }
    }

    private static long CountRows(OdbcConnection conn, string? schema, string table)
    {
        var quoter = new OdbcCommandBuilder();
        // The driver's own quoting lets names with spaces or reserved words work. The schema is
        // prefixed only when the driver reported one.
        var name = quoter.QuoteIdentifier(table, conn);
        if (!string.IsNullOrEmpty(schema)) name = quoter.QuoteIdentifier(schema, conn) + "." + name;
        using var cmd = new OdbcCommand("SELECT COUNT(*) FROM " + name, conn);
        // Drivers differ in the type they return for COUNT(*), so the value is converted.
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    private static CollectorResult Failed(string status, string message) =>
        new() { Success = false, ConnectionStatus = status, Message = message };

    /// <summary>The summary of a list of tables: counts, and whether any holds claims.</summary>
    internal static SchemaSummary SchemaOf(List<TableInfo> tables) => new()
    {
        TableCount = tables.Count,
        ColumnCount = tables.Sum(t => t.Columns.Count),
        ClaimsRelatedTablesFound = tables.Any(t => t.Name.Contains("claim", StringComparison.OrdinalIgnoreCase)),
        Tables = tables,
    };
}
