namespace TalroVia.Onboard.Core.Models;

public sealed class PackageOptions
{
    public string AppVersion { get; init; } = "";
    public string? GitCommit { get; init; }
}

/// <summary>The zipped scan on disk, with the hashes the server checks.</summary>
public sealed class OnboardPackage
{
    public string FilePath { get; init; } = "";
    public long PayloadSize { get; init; }
    public string PayloadHash { get; init; } = "";
    public string ManifestHash { get; init; } = "";
}

public enum ReceiptFormat
{
    Text,
    Html
}

public sealed class Receipt
{
    public string PracticeName { get; init; } = "";
    /// <summary>
    /// Only the first group shows, e.g. "ABCD-****-****".
    /// </summary>
    public string OnboardCodeMasked { get; init; } = "";
    public string ConfirmationId { get; init; } = "";
    /// <summary>
    /// ISO 8601 round-trip text.
    /// </summary>
    public string CompletedAt { get; init; } = "";
    public string DataMode { get; init; } = "";
    /// <summary>
    /// ReceiptService.Build always sets this to 0.
    /// </summary>
    public int WritesPerformed { get; init; }
}
