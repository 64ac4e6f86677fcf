using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Win32;
using TalroVia.Onboard.App.Mvvm;
using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.App.ViewModels;

/// <summary>
/// Connection confirmed. The TalroVia Sync service keeps the account
/// connected and the dashboard fills in hands-free, so there is no manual upload
/// here. The receipt is saved from session data.
/// </summary>
public sealed class DoneViewModel : StepViewModelBase
{
    public DoneViewModel(OnboardContext ctx) : base(ctx)
    {
        // The lambda is async void from the command's view, so SaveReceiptAsync catches its own
        // failures rather than letting them escape.
        SaveReceiptCommand = new RelayCommand(async _ => await SaveReceiptAsync());
    }

    public override string StepKey => "done";
    public override string StepLabel => "Finish";

    /// <summary>
    /// Title reads TrialConnected, so it must be re-raised whenever Session.Activation changes;
    /// OnEnterAsync does that.
    /// </summary>
    public override string Title => TrialConnected ? "You're connected" : "Scan complete";
    public override string PrimaryButtonText => "Close";
    public override bool ShowBack => false;

    /// <summary>True when this run produced an activation, so the practice account is
    /// connected. The "confirm data" copy only applies otherwise.</summary>
    public bool TrialConnected => Ctx.Session.Activation != null;

    /// <summary>True when the code was already used, so nothing changed on re-entry.</summary>
    public bool AlreadyCompleted => Ctx.Session.Complete == null && !TrialConnected;

    /// <summary>The confirmed-session details block only applies to a legacy code path
    /// that actually uploaded a package. A re-entered code changed nothing, so hide it.</summary>
    public bool ShowConfirmationDetails => !AlreadyCompleted && !TrialConnected;

    public string PracticeName => Ctx.Session.CustomerName ?? "your practice";

    public string Copy
        => TrialConnected
            ? "Your 14-day free trial is active and " + PracticeName + " is connected to TalroVia. Sign in to your " +
              "dashboard to watch your insights fill in. Keep TalroVia Sync running and it stays connected and syncing in the background."
            : AlreadyCompleted
                ? "This activation code has already been completed for " + PracticeName + "."
                : "TalroVia securely received your diagnostics for " + PracticeName + ". Our team will prepare your account.";

    /// <summary>When the upload was confirmed - formatted for the confirmation block.</summary>
    public string CompletedAt => FormatCompleted(Ctx.Session.Complete?.CompletedAt);
    /// <summary>
    /// A dash stands in when no completion response exists, such as on the trial or login path.
    /// </summary>
    public string ConfirmationId => Ctx.Session.Complete?.ConfirmationId ?? "-";
    public string DataModeLabel => "Schema + diagnostics";
    public string WritesPerformed => "0";

    public RelayCommand SaveReceiptCommand { get; }

    /// <summary>Refresh the per-session display values each time the step is entered.</summary>
    public override Task OnEnterAsync()
    {
        // The receipt is rebuilt on every entry so it reflects the session as it stands now, not
        // as it stood on an earlier visit.
        Ctx.Session.Receipt = Ctx.Receipts.Build(Ctx.Session);
        // These getters compute from Session and hold no backing fields, so the view only
        // refreshes when they are raised by name here.
        OnPropertyChanged(nameof(TrialConnected));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(AlreadyCompleted));
        OnPropertyChanged(nameof(ShowConfirmationDetails));
        OnPropertyChanged(nameof(PracticeName));
        OnPropertyChanged(nameof(Copy));
        OnPropertyChanged(nameof(CompletedAt));
        OnPropertyChanged(nameof(ConfirmationId));
        return Task.CompletedTask;
    }

    protected override Task OnPrimaryAsync()
    {
        Ctx.Navigator.Finish();
        return Task.CompletedTask;
    }

    private async Task SaveReceiptAsync()
    {
        // The fallback covers a save command fired before OnEnterAsync has built the receipt.
        var receipt = Ctx.Session.Receipt ?? Ctx.Receipts.Build(Ctx.Session);

        var dialog = new SaveFileDialog
        {
            Title = "Save setup receipt",
            Filter = "Text file|*.txt|HTML file|*.html",
            FileName = "TalroVia-Sync-Receipt.txt",
        };

        // ShowDialog returns a nullable bool, so a cancel or closed dialog (false or null) both
        // end here with no status change.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The format follows the chosen extension rather than the filter index, so a name
            // typed as "x.HTML" still saves as HTML.
            var format = dialog.FileName.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                ? ReceiptFormat.Html
                : ReceiptFormat.Text;
            await Ctx.Receipts.SaveAsync(receipt, dialog.FileName, format);
            Ctx.Logger.Info("receipt_saved");
            SetStatus(CheckStatus.Pass, "Receipt saved.");
        }
        catch
        {
            SetStatus(CheckStatus.Fail, "Could not save the receipt.");
        }
    }

    /// <summary>
    /// Takes the backend's ISO timestamp; for example "2024-01-05T14:30:00Z" shows in local time as
    /// "Jan 5, 2024  2:30 PM" under an en-US culture.
    /// </summary>
    private static string FormatCompleted(string? iso)
    {
        // A blank or unparsable value falls through to the current local time instead of throwing.
        if (!string.IsNullOrWhiteSpace(iso)
            && DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dto))
        {
            return dto.LocalDateTime.ToString("MMM d, yyyy  h:mm tt", CultureInfo.CurrentCulture);
        }
        // Fall back to "just now" copy only when the backend did not echo a time.
        return DateTime.Now.ToString("MMM d, yyyy  h:mm tt", CultureInfo.CurrentCulture);
    }
}
