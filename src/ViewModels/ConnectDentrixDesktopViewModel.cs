using System;
using System.Diagnostics;
using System.Threading.Tasks;
using TalroVia.Onboard.App.Mvvm;
using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Sync;

namespace TalroVia.Onboard.App.ViewModels
{
    /// <summary>
    /// Connect step for the Dentrix desktop (G-series) PMS, reached from the connect-router.
    /// No database password is needed, so the config write here is just the dentrix connector
    /// selection. A Dentrix Enterprise install is recognised via PmsDetector.DetectDentrixDesktop
    /// and gets a "contact TalroVia" message with a support button instead of Connect.
    /// </summary>
    public sealed class ConnectDentrixDesktopViewModel : StepViewModelBase
    {
        private bool _isEnterprise;

        public ConnectDentrixDesktopViewModel(OnboardContext ctx) : base(ctx)
        {
            ContactSupportCommand = new RelayCommand(_ => ContactSupport());
        }

        public override string StepKey => "connect-dentrix-desktop";
        public override string StepLabel => "Connect";

        // Not a stepper slot.
        public override bool ShowInStepper => false;
        public override bool ShowStepper => false;

        public override string Title => "Connect Dentrix";
        public override string Subtitle => "TalroVia connects to Dentrix through its secure developer program. No database password is needed.";

        public override string PrimaryButtonText => "Connect securely";
        public override bool ShowBack => true; // returns to the router to reconsider the product pick
        /// <summary>Connect only on the normal desktop path — a recognised Enterprise install must
        /// not write a desktop selection.</summary>
        public override bool ShowPrimary => !IsEnterprise;
        /// <summary>
        /// An Enterprise install can never start a write, even if the button is reached some other
        /// way.
        /// </summary>
        public override bool CanPrimary => !IsBusy && !IsEnterprise;

        public bool IsEnterprise
        {
            get => _isEnterprise;
            // ShowPrimary and ShowSupport both come from _isEnterprise and must be raised with it.
            private set { if (SetField(ref _isEnterprise, value)) { OnPropertyChanged(nameof(ShowPrimary)); OnPropertyChanged(nameof(ShowSupport)); RefreshCommands(); } }
        }
        public bool ShowSupport => _isEnterprise;

        public string DetectedMessage => "Dentrix connects through its built-in developer program, so no database password is needed. Click Connect securely to finish.";
        public string EnterpriseMessage => "It looks like this practice runs Dentrix Enterprise (on Microsoft SQL Server). TalroVia connects to it a little differently. Please contact TalroVia and we'll finish connecting it for you.";

        public RelayCommand ContactSupportCommand { get; }

        public override Task OnEnterAsync()
        {
            IsBusy = false;
            SetStatus(CheckStatus.Checking, null);
            try
            {
                // If detection fails it is treated as not Enterprise, so the normal desktop
                // Connect is offered.
                IsEnterprise = PmsDetector.DetectDentrixDesktop().IsEnterprise;
            }
            catch { IsEnterprise = false; }
            RefreshCommands();
            return Task.CompletedTask;
        }

        protected override async Task OnPrimaryAsync()
        {
            // Repeats the Enterprise guard so a desktop selection is never written for Enterprise.
            if (IsBusy || IsEnterprise) return;
            IsBusy = true; RefreshCommands();
            SetStatus(CheckStatus.Checking, "Saving your Dentrix connection…");
            try
            {
                await Task.Run(() =>
                {
                    new AgentConfigWriter(Ctx.Logger).WriteDentrixDesktop(Ctx.AgentConfigDir);
                    // A failed restart is ignored; the selection is already saved.
                    try { Ctx.Supervisor?.Restart(); } catch { }
                });
                Ctx.Logger.Info("agent_config_written", "connect-dentrix-desktop: selected dentrix connector");
                // Straight into sync.
                Ctx.Navigator.GoToKey("sync");
            }
            catch (Exception ex)
            {
                SetStatus(CheckStatus.Blocked, "Couldn't save the connection just now. Please try again.");
                Ctx.Logger.Warn("onboard_failed", ex.GetType().Name);
            }
            finally { IsBusy = false; RefreshCommands(); }
        }

        protected override void OnBack() => Ctx.Navigator.GoToKey("connect-router");

        private void ContactSupport()
        {
            try { Process.Start(new ProcessStartInfo { FileName = "mailto:support@helpdesk.example?subject=TalroVia%20Sync%20Dentrix%20setup%20help", UseShellExecute = true }); }
            catch { /* best-effort */ }
        }
    }
}
