/*
 * Drives a cloud connect step where nothing is detected locally. The customer types three values,
 * and OnPrimaryAsync trims them, writes them through AgentConfigWriter.WriteAscendCreds and
 * restarts the supervisor on a worker thread before moving to the sync step. OnEnterAsync clears
 * all three fields and the masked key box on every visit, so an earlier entry never carries over.
 * IsBusy gates both the primary button and re-entry into OnPrimaryAsync. A failed write leaves the
 * step showing a blocked status with the fields intact.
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
    /// Connect step for the cloud-based Dentrix Ascend PMS. Ascend has no local database: the
    /// customer pastes the organization id, location id and API key, which are written to the
    /// agent config together with the dentrix-ascend connector selection. The API key sits in a
    /// masked box and is cleared once saved.
    /// </summary>
    public sealed class ConnectDentrixAscendViewModel : StepViewModelBase
    {
        private string _organizationId = "";
        private string _locationId = "";
        private string _apiKey = "";

        public ConnectDentrixAscendViewModel(OnboardContext ctx) : base(ctx)
        {
            ContactSupportCommand = new RelayCommand(_ => ContactSupport());
            OpenPortalCommand = new RelayCommand(_ => OpenAscendHelp());
        }

        public override string StepKey => "connect-dentrix-ascend";
        public override string StepLabel => "Connect";
        public override bool ShowInStepper => false;
        public override bool ShowStepper => false;

        public override string Title => "Connect Dentrix Ascend";
        public override string Subtitle => "TalroVia connects to Dentrix Ascend through its secure API. Authorize TalroVia in your Ascend API Exchange, then paste your organization, location, and API key below to finish.";

        public override string PrimaryButtonText => "Connect securely";
        public override bool ShowBack => true;
        public override bool ShowPrimary => true;
        /// <summary>
        /// Rejects whitespace-only values, matching the trim-and-check in OnPrimaryAsync; for
        /// example, an organization id of "  " keeps the button disabled.
        /// </summary>
        public override bool CanPrimary =>
            !IsBusy &&
            !string.IsNullOrWhiteSpace(OrganizationId) &&
            !string.IsNullOrWhiteSpace(LocationId) &&
            !string.IsNullOrWhiteSpace(ApiKey);

        /// <summary>
        /// Each setter calls RefreshCommands, so CanPrimary is re-read as the customer types.
        /// </summary>
        public string OrganizationId { get => _organizationId; set { if (SetField(ref _organizationId, value)) RefreshCommands(); } }
        public string LocationId { get => _locationId; set { if (SetField(ref _locationId, value)) RefreshCommands(); } }
        public string ApiKey { get => _apiKey; set { if (SetField(ref _apiKey, value)) RefreshCommands(); } }

        public string OrganizationLabel => "Organization ID";
        public string LocationLabel => "Location ID";
        public string ApiKeyLabel => "Dentrix Ascend API key";
        public string ApiKeyHelp => "In Dentrix Ascend, open Settings, then API Exchange, and authorize TalroVia. Copy your organization id, location id, and the API key it issues, and paste them here. TalroVia never needs your database password.";

        public string DetectedMessage => "Dentrix Ascend is cloud-based, so there's no software to find on this computer. Authorize TalroVia in your Ascend API Exchange, then paste your details below.";

        public RelayCommand ContactSupportCommand { get; }
        public RelayCommand OpenPortalCommand { get; }

        /// <summary>Raised so the view clears the masked key box, so the key isn't left visible
        /// when revisiting.</summary>
        public event System.Action? ClearKeyRequested;

        public override Task OnEnterAsync()
        {
            IsBusy = false;
            // Resets through the properties, so each setter fires its change notification and the
            // bound fields empty too.
            OrganizationId = ""; LocationId = ""; ApiKey = "";
            ClearKeyRequested?.Invoke();
            SetStatus(CheckStatus.Checking, null);
            RefreshCommands();
            return Task.CompletedTask;
        }

        protected override async Task OnPrimaryAsync()
        {
            if (IsBusy) return;
            // Values are trimmed before saving, so pasted ids with leading or trailing spaces are
            // stored without them. The length check repeats the CanPrimary rule inside the method
            // itself.
            var org = (OrganizationId ?? "").Trim();
            var loc = (LocationId ?? "").Trim();
            var key = (ApiKey ?? "").Trim();
            if (org.Length == 0 || loc.Length == 0 || key.Length == 0) return;
            IsBusy = true; RefreshCommands();
            SetStatus(CheckStatus.Checking, "Saving your Dentrix Ascend connection…");
            try
            {
                // The config write and the supervisor restart run off the UI thread. A restart
                // failure is swallowed, so a saved config still counts as success.
                await Task.Run(() =>
                {
                    new AgentConfigWriter(Ctx.Logger).WriteAscendCreds(org, loc, key, Ctx.AgentConfigDir);
                    try { Ctx.Supervisor?.Restart(); } catch { }
                });
                Ctx.Logger.Info("agent_config_written", "connect-dentrix-ascend: wrote Ascend creds + selected dentrix-ascend connector");
                // Only the key is cleared after success. The ids are left as they are, and all
                // three are reset on the next OnEnterAsync.
                ApiKey = "";
                ClearKeyRequested?.Invoke();
                Ctx.Navigator.GoToKey("sync");
            }
            catch (Exception ex)
            {
                // A write failure keeps all three fields for a retry, and the log gets only the
                // exception type name.
                SetStatus(CheckStatus.Blocked, "Couldn't save the connection just now. Please try again.");
                Ctx.Logger.Warn("onboard_failed", ex.GetType().Name);
            }
            finally { IsBusy = false; RefreshCommands(); }
        }

        /// <summary>
        /// Back returns to the product chooser step.
        /// </summary>
        protected override void OnBack() => Ctx.Navigator.GoToKey("connect-router");

        private void OpenAscendHelp()
        {
            // Opens the vendor site in the default browser; launch failures are ignored.
            try { Process.Start(new ProcessStartInfo { FileName = "https://www.dentrixascend.com/", UseShellExecute = true }); }
            catch { /* best-effort */ }
        }

        private void ContactSupport()
        {
            // Support mail link, launched in the same best-effort way.
            try { Process.Start(new ProcessStartInfo { FileName = "mailto:support@helpdesk.example?subject=TalroVia%20Sync%20Dentrix%20Ascend%20setup%20help", UseShellExecute = true }); }
            catch { /* best-effort */ }
        }
    }
}
