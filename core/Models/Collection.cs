namespace TalroVia.Onboard.Core.Models;

public sealed class CollectorOptions
{
    public string? DataMode { get; init; }
    /// <summary>
    /// When false, RowCount stays null and no COUNT queries run.
    /// </summary>
    public bool IncludeRowCounts { get; init; }
    /// <summary>
    /// This is the database login for the ODBC connection. A refused login gives ConnectionStatus
    /// "denied".
    /// </summary>
    public string? Uid { get; init; }
    public string? Pwd { get; init; }
}

public sealed class CollectorResult
{
    public bool Success { get; init; }
    public SchemaSummary? Schema { get; init; }
    /// <summary>"ok", "no_dsn", "denied" or "error".</summary>
    public string ConnectionStatus { get; init; } = "";
    public string? Message { get; init; }
}

public sealed class SchemaSummary
{
    public int TableCount { get; init; }
    public int ColumnCount { get; init; }
    public bool ClaimsRelatedTablesFound { get; init; }
    public List<TableInfo> Tables { get; init; } = new();
}

public sealed class TableInfo
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Null means not counted, which is not the same as 0 rows.
    /// </summary>
    public long? RowCount { get; init; }
    public List<ColumnInfo> Columns { get; init; } = new();
}

public sealed class ColumnInfo
{
    public string Name { get; init; } = "";
    public string DataType { get; init; } = "";
}
