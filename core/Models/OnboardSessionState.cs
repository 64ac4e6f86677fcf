namespace TalroVia.Onboard.Core.Models;

/// <summary>Everything one run of the wizard has learned so far, in memory only.</summary>
public sealed class OnboardSessionState
{
    public string? MachineFingerprintHash { get; set; }
    public string? TrialPracticeName { get; set; }
    public ActivationResponse? Activation { get; set; }
    public string? OnboardCodeRaw { get; set; }
    public string? OnboardCodeMasked { get; set; }
    public ValidateCodeResponse? Validation { get; set; }
    public ConsentRecord? Consent { get; set; }
    public DiagnosticsReport? Diagnostics { get; set; }
    public CollectorResult? Collector { get; set; }
    public OnboardPackage? Package { get; set; }
    public StartSessionResponse? StartResponse { get; set; }
    public CompleteSessionResponse? Complete { get; set; }
    public Receipt? Receipt { get; set; }

    // What the scan needs comes with the validated code.
    public string? CustomerName => Validation?.CustomerName;
    public string? PracticeManagementSystem => Validation?.PracticeManagementSystem;
    public string? CollectorType => Validation?.CollectorType;
    public string? DataMode => Validation?.DataMode;
}
