/*
 * Presents the consent step of a step-based wizard. Fixed lists and labels describe what the scan
 * uploads and what it leaves untouched, and two checkboxes gate the primary action. Each checkbox
 * setter re-checks command availability, so CanPrimary becomes true only once both are set. The
 * primary action stores a consent record in the shared session, logs it and tells the navigator to
 * advance.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TalroVia.Onboard.App.Mvvm;
using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.App.ViewModels;

public sealed class ConfirmViewModel : StepViewModelBase
{
    public IReadOnlyList<string> UploadedItems { get; } = new[]
    {
        "App version",
        "System diagnostics",
        "Database schema",
        "Table names",
        "Column names",
        "Data types",
        "Safe collector logs",
        "Consent timestamp"
    };

    public IReadOnlyList<string> NotUploadedItems { get; } = new[]
    {
        "No full patient export",
        "No full claims export",
        "No payment export",
        "No passwords",
        "No database writes",
        "No practice management changes"
    };

    public ConfirmViewModel(OnboardContext ctx)
        : base(ctx)
    {
        ShowUploadDetailsCommand = new RelayCommand(_ => ShowUploadDetails = true);
        HideUploadDetailsCommand = new RelayCommand(_ => ShowUploadDetails = false);
    }

    public override string StepKey => "confirm";
    public override string StepLabel => "Verify";
    public override string Title => "Review before scanning";
    public override string PrimaryButtonText => "Start Setup Scan";

    /// <summary>
    /// Falls back to a generic label while the session has no customer name.
    /// </summary>
    public string PracticeName => Ctx.Session.CustomerName ?? "Your practice";

    public string PracticeSystem
    {
        get
        {
            var s = Ctx.Session.PracticeManagementSystem;
            // A blank value and the literal "unknown" in any casing both count as not yet known,
            // so "UNKNOWN" shows "Awaiting onboarding".
            return !string.IsNullOrWhiteSpace(s) && !string.Equals(s, "unknown", System.StringComparison.OrdinalIgnoreCase)
                ? s
                : "Awaiting onboarding";
        }
    }
    public string DataModeLabel => "Read-only schema + diagnostics";
    public string WritesPerformed => "0";

    public string AuthorizeLabel => "I authorize TalroVia to collect and securely upload setup diagnostics for this practice.";
    public string NoWritesLabel => "I understand this scan is read-only and will not modify the practice management system.";
    public string DisabledHint => "Start Setup Scan becomes available after both confirmations are checked.";
    public string UploadDetailNote =>
        "Schema metadata, configuration diagnostics, and connection logs. No patient clinical notes are changed or written.";

    private bool _authorize;
    public bool AuthorizeUpload
    {
        get => _authorize;
        // SetField reports whether the value changed, so commands refresh only on a real change.
        // Without RefreshCommands, the primary button would keep its old enabled state.
        set { if (SetField(ref _authorize, value)) RefreshCommands(); }
    }

    private bool _ack;
    public bool AcknowledgeNoWrites
    {
        get => _ack;
        set { if (SetField(ref _ack, value)) RefreshCommands(); }
    }

    private bool _showUpload;
    public bool ShowUploadDetails
    {
        get => _showUpload;
        set => SetField(ref _showUpload, value);
    }

    public RelayCommand ShowUploadDetailsCommand { get; }
    public RelayCommand HideUploadDetailsCommand { get; }

    public override bool CanPrimary => AuthorizeUpload && AcknowledgeNoWrites;

    protected override Task OnPrimaryAsync()
    {
        // Both flags are written as true rather than read back from the checkboxes, because
        // CanPrimary requires both before the primary action is enabled.
        Ctx.Session.Consent = new ConsentRecord
        {
            AuthorizeUpload = true,
            AcknowledgeNoWrites = true,
            OnboardCodeMasked = Ctx.Session.OnboardCodeMasked,
            AppVersion = Ctx.Config.AppVersion,
            MachineFingerprintHash = Ctx.Session.MachineFingerprintHash
        };
        Ctx.Logger.Info("consent_accepted", Ctx.Session.OnboardCodeMasked);
        // The method finishes synchronously, moving on only after consent is stored and logged.
        Ctx.Navigator.Advance();
        return Task.CompletedTask;
    }
}
