/*
 * Drives the API-key connect step. Nothing is probed on entry, and the only input is a key.
 * OnPrimaryAsync trims the key and writes it through AgentConfigWriter.WriteOpenDentalKey, then
 * restarts the supervisor on a worker thread and moves to the sync step. OnEnterAsync empties the
 * key and the masked box on every visit, and the key is cleared again after a successful save.
 * IsBusy blocks a second save while one runs; a failure shows a blocked status and keeps the key
 * for a retry.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using TalroVia.Onboard.App.Mvvm;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Sync;

namespace TalroVia.Onboard.App.ViewModels
{
    /// <summary>
    /// Connect step for Open Dental. Open Dental connects through its API with a customer key,
    /// so no database credential is needed: the step stores only the customer's API key and
    /// selects the opendental connector.
    /// </summary>
    public sealed class ConnectOpenDentalViewModel : StepViewModelBase
    {
        private string _apiKey = "";

        public ConnectOpenDentalViewModel(OnboardContext ctx) : base(ctx)
        {
            ContactSupportCommand = new RelayCommand(_ => ContactSupport());
            OpenPortalCommand = new RelayCommand(_ => OpenApiHelp());
        }

        public override string StepKey => "connect-opendental";
        public override string StepLabel => "Connect";
        public override bool ShowInStepper => false;
        public override bool ShowStepper => false;

        public override string Title => "Connect your practice software";
        public override string Subtitle => "TalroVia connects to Open Dental through its secure API. Paste your practice's API key to finish connecting.";

        public override string PrimaryButtonText => "Connect securely";
        /// <summary>
        /// No back button, so this step offers no way back to the chooser.
        /// </summary>
        public override bool ShowBack => false;
        public override bool ShowPrimary => true;
        /// <summary>
        /// Whitespace-only keys keep the button disabled, matching the trimmed check in
        /// OnPrimaryAsync.
        /// </summary>
        public override bool CanPrimary => !IsBusy && !string.IsNullOrWhiteSpace(ApiKey);

        public string ApiKey { get => _apiKey; set { if (SetField(ref _apiKey, value)) RefreshCommands(); } }

        public string ApiKeyLabel => "Open Dental API key";
        public string ApiKeyHelp => "In Open Dental, go to Setup, Advanced Setup, API. Add TalroVia as an API user and paste the customer key it generates here. TalroVia never needs your database password.";

        public string DetectedMessage => "Open Dental connects through its built-in API, so no database password is needed. Paste the API key your office generated in Open Dental below.";

        public RelayCommand ContactSupportCommand { get; }
        public RelayCommand OpenPortalCommand { get; }

        /// <summary>Raised so the view clears the masked key box, so the key isn't left visible
        /// when revisiting.</summary>
        public event System.Action? ClearKeyRequested;

        public override Task OnEnterAsync()
        {
            IsBusy = false;
            // Clearing through the property and through the event resets both the bound value and
            // the masked box.
            ApiKey = "";
            ClearKeyRequested?.Invoke();
            SetStatus(CheckStatus.Checking, null);
            RefreshCommands();
            return Task.CompletedTask;
        }

        protected override async Task OnPrimaryAsync()
        {
            if (IsBusy) return;
            // Trimmed, so a pasted key with stray spaces, for example " abc ", is stored as "abc".
            var key = (ApiKey ?? "").Trim();
            if (key.Length == 0) return;
            IsBusy = true; RefreshCommands();
            SetStatus(CheckStatus.Checking, "Saving your Open Dental connection…");
            try
            {
                await Task.Run(() =>
                {
                    // The second argument is passed as null. The restart after the write is best
                    // effort, and its failure is ignored.
                    new AgentConfigWriter(Ctx.Logger).WriteOpenDentalKey(key, null, Ctx.AgentConfigDir);
                    try { Ctx.Supervisor?.Restart(); } catch { }
                });
                Ctx.Logger.Info("agent_config_written", "connect-opendental: wrote API key + selected opendental connector");
                // The key is cleared only after a successful save. On failure it stays for a
                // retry.
                ApiKey = "";
                ClearKeyRequested?.Invoke();
                Ctx.Navigator.GoToKey("sync");
            }
            catch (Exception ex)
            {
                // Logs only the exception type name, and the step stays open with a blocked
                // status.
                SetStatus(CheckStatus.Blocked, "Couldn't save the connection just now. Please try again.");
                Ctx.Logger.Warn("onboard_failed", ex.GetType().Name);
            }
            finally { IsBusy = false; RefreshCommands(); }
        }

        private void OpenApiHelp()
        {
            // Opens the API setup help page in the default browser; failures are ignored.
            try { Process.Start(new ProcessStartInfo { FileName = "https://www.opendental.com/manual/apisetup.html", UseShellExecute = true }); }
            catch { /* best-effort */ }
        }

        private void ContactSupport()
        {
            try { Process.Start(new ProcessStartInfo { FileName = "mailto:support@helpdesk.example?subject=TalroVia%20Sync%20Open%20Dental%20setup%20help", UseShellExecute = true }); }
            catch { /* best-effort */ }
        }
    }
}
