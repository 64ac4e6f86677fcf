using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.Core.Collectors;

/// <summary>A made-up practice schema for demo runs and preview codes; touches no database.</summary>
public sealed class MockCollector : ICollector
{
    /// <summary>
    /// Each column is written "name:type", so neither part may hold a colon. The "claim" table
    /// makes the claims flag come out true.
    /// </summary>
    private static readonly (string Table, long Rows, string[] Columns)[] Demo =
    {
        ("patient", 4210, new[] { "patient_id:integer", "first_name:varchar", "last_name:varchar", "birth_date:date" }),
        ("appointment", 18342, new[] { "appointment_id:integer", "patient_id:integer", "provider_id:varchar", "start_time:timestamp" }),
        ("provider", 12, new[] { "provider_id:varchar", "first_name:varchar", "last_name:varchar" }),
        ("transactions", 55120, new[] { "tran_num:integer", "patient_id:integer", "amount:decimal", "tran_date:date" }),
        ("claim", 9876, new[] { "claim_id:integer", "patient_id:integer", "status:varchar", "sent_date:date" }),
        ("insurance_company", 143, new[] { "insurance_company_id:integer", "name:varchar" }),
    };

    public Task<CollectorResult> CollectAsync(CollectorOptions options, IProgress<string> progress)
    {
        var tables = new List<TableInfo>();
        foreach (var (table, rows, columns) in Demo)
        {
            progress.Report($"Reading table {table}");
            tables.Add(new TableInfo
            {
                Name = table,
                RowCount = options.IncludeRowCounts ? rows : null,
                Columns = columns.Select(c => c.Split(':')).Select(p => new ColumnInfo { Name = p[0], DataType = p[1] }).ToList(),
            });
        }
        return Task.FromResult(new CollectorResult
        {
            Success = true,
            ConnectionStatus = "ok",
            Schema = EaglesoftOdbcCollector.SchemaOf(tables),
        });
    }
}
