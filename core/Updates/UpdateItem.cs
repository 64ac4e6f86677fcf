namespace TalroVia.Onboard.Core.Updates;

/// <summary>One downloadable build in the update manifest.</summary>
public sealed class UpdateItem
{
    public string? Version { get; init; }
    public string? Notes { get; init; }
    public string? Url { get; init; }
    /// <summary>SHA-256 of the download, hex.</summary>
    public string? Sha256 { get; init; }
}
