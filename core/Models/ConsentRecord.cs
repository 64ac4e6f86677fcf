namespace TalroVia.Onboard.Core.Models;

/// <summary>The operator's consent to the read-only scan and upload, stamped when it is made.</summary>
public sealed class ConsentRecord
{
    public bool AuthorizeUpload { get; init; }
    public bool AcknowledgeNoWrites { get; init; }
    public string? OnboardCodeMasked { get; init; }
    public string AppVersion { get; init; } = "";
    public string? MachineFingerprintHash { get; init; }
    public DateTimeOffset AcceptedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
