namespace TalroVia.Onboard.Core.Provisioning;

/// <summary>A database connection saved by an earlier setup on this computer.</summary>
public sealed class ExistingConfig
{
    public string? Target { get; init; }
    public string? Dsn { get; init; }
    public string? Server { get; init; }
    public string? Database { get; init; }
    public string? Host { get; init; }
    public int? DbPort { get; init; }
    public string? DbisqlcPath { get; init; }
    public string? DbUser { get; init; }
    public string? DbPassword { get; init; }
}
