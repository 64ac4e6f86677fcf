/*
 * Drives the database connect step. On entry it probes, off the UI thread, for a prior agent
 * config, a DSN and the dbisqlc tool, and picks one of three layouts from what it finds. The
 * customer then either enters a database password, which OnPrimaryAsync writes with the found DSN,
 * or reuses a prior config through ApplyExistingAsync; that config is either the one found on
 * entry or one picked with BrowseAsync. Both paths go through ApplyAndSyncAsync, which writes the
 * config and restarts the supervisor on a worker thread, then moves to the sync step or shows a
 * blocked status. _existing, _dsn and _dbisqlc are filled by OnEnterAsync and read by the later
 * commands.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Win32;
using TalroVia.Onboard.App.Mvvm;
using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Provisioning;
using TalroVia.Onboard.Core.Sync;

namespace TalroVia.Onboard.App.ViewModels
{
    /// <summary>
    /// Connect step for Eaglesoft. Looks for the Eaglesoft DSN, dbisqlc and a previous agent setup
    /// on this computer, then either takes the database password or reuses the previous setup,
    /// writes the agent connection config, restarts the supervisor and goes to Sync.
    /// If nothing is found it says so plainly and offers a browse for a previous setup folder.
    /// </summary>
    public sealed class ConnectDbViewModel : StepViewModelBase
    {
        private bool _noPms;
        private bool _hasExisting;
        private string? _existingSummary;
        /// <summary>
        /// Prior config found by OnEnterAsync. UseExistingCommand applies it, and HasExisting
        /// mirrors whether it is null.
        /// </summary>
        private ExistingConfig? _existing;

        // Eaglesoft DSN + dbisqlc found on this server. Here the customer only enters the database password.
        private bool _dsnFound;
        /// <summary>
        /// Set on entry together with _dsnFound, and OnPrimaryAsync reaches the write only when
        /// _dsnFound is true, so _dsn is non-blank whenever it is used there.
        /// </summary>
        private string? _dsn;
        /// <summary>
        /// Stays null when the tool isn't found, and is then passed to WriteConnection as null.
        /// </summary>
        private string? _dbisqlc;

        private string _detected = "Looking for your practice database on this computer…";
        private string _dbUser = "dba";
        private string _dbPassword = "";

        public ConnectDbViewModel(OnboardContext ctx) : base(ctx)
        {
            ContactSupportCommand = new RelayCommand(_ => ContactSupport());
            // The predicate reads HasExisting and IsBusy, so the HasExisting setter raises
            // RaiseCanExecuteChanged to enable the button once a prior setup is found.
            UseExistingCommand = new AsyncRelayCommand(() => ApplyExistingAsync(_existing!),
                                                       () => HasExisting && !IsBusy);
            BrowseCommand = new AsyncRelayCommand(BrowseAsync, () => !IsBusy);
        }

        public override string StepKey => "connect-db";
        public override string StepLabel => "Connect";
        // Not a stepper slot.
        public override bool ShowInStepper => false;
        public override bool ShowStepper => false;

        public override string Title => "Connect your practice software";
        public override string Subtitle => "Let's finish connecting TalroVia to your Eaglesoft database.";

        public override string PrimaryButtonText => "Connect securely";
        public override bool ShowBack => false;
        // Primary "Connect securely" only in the normal case.
        public override bool ShowPrimary => !IsNoPms;
        /// <summary>
        /// Only null or empty is rejected, so whitespace counts as a password; for example, a
        /// single space enables the button. Without a DSN the button stays disabled even when a
        /// prior setup exists, which leaves only the reuse path.
        /// </summary>
        public override bool CanPrimary => !IsBusy && _dsnFound && !string.IsNullOrEmpty(DbPassword);

        /// <summary>True when nothing could be detected — hides the password row.</summary>
        public bool IsNoPms
        {
            get => _noPms;
            // IsPasswordPrompt and ShowPrimary are both computed from _noPms, so they are raised
            // by hand whenever the flag changes.
            private set { if (SetField(ref _noPms, value)) { OnPropertyChanged(nameof(IsPasswordPrompt)); OnPropertyChanged(nameof(ShowPrimary)); RefreshCommands(); } }
        }
        public bool IsPasswordPrompt => !_noPms;

        public string DetectedMessage { get => _detected; private set => SetField(ref _detected, value); }

        public bool HasExisting { get => _hasExisting; private set { if (SetField(ref _hasExisting, value)) UseExistingCommand.RaiseCanExecuteChanged(); } }
        public string? ExistingSummary { get => _existingSummary; private set => SetField(ref _existingSummary, value); }

        public string DbUsername { get => _dbUser; set { if (SetField(ref _dbUser, value)) RefreshCommands(); } }
        public string DbPassword { get => _dbPassword; set { if (SetField(ref _dbPassword, value)) RefreshCommands(); } }

        public string CredsUserLabel => "Database username (usually \"dba\")";
        public string CredsPwdLabel => "Eaglesoft database password";
        public string PwdHelp => "This is the database password your office's setup uses, the same one your previous TalroVia setup used. If you don't know it, use \"Find my previous setup\" above.";
        public string NoPmsMessage => "We couldn't find your Eaglesoft database on this computer. TalroVia Sync has to run on the computer that hosts Eaglesoft (the practice server). Please run it there, or use \"Find my previous setup\" to point at your old TalroVia folder.";

        /// <summary>Raised so the view clears the masked password box.</summary>
        public event System.Action? ClearPasswordRequested;

        public AsyncRelayCommand UseExistingCommand { get; }
        public AsyncRelayCommand BrowseCommand { get; }
        public RelayCommand ContactSupportCommand { get; }

        public override async Task OnEnterAsync()
        {
            IsBusy = false;
            DbPassword = "";
            // Resets the password both here and, through ClearPasswordRequested, in the view, so
            // every visit starts with an empty box.
            ClearPasswordRequested?.Invoke();
            SetStatus(CheckStatus.Checking, null);
            DetectedMessage = "Looking for your practice database on this computer…";

            // Each probe has its own try/catch, so a failing lookup yields null for itself only
            // and leaves the other results intact. The await keeps the UI responsive while the
            // lookups run.
            await Task.Run(() =>
            {
                try { _existing = ExistingAgentConfig.Find(Ctx.AgentConfigDir); } catch { _existing = null; }
                try { _dsn = EaglesoftDsnResolver.Resolve(); } catch { _dsn = null; }
                try { _dbisqlc = DbisqlcLocator.Find(); } catch { _dbisqlc = null; }
            });

            _dsnFound = !string.IsNullOrWhiteSpace(_dsn);
            HasExisting = _existing != null;
            if (HasExisting)
                ExistingSummary = "We found your previous TalroVia setup on this computer. Use it to reconnect instantly, no password needed.";

            // There are three layouts. A found DSN shows the password prompt, even when a prior
            // setup also exists. A prior setup alone keeps the prompt layout, but the primary
            // button stays disabled, so only the reuse button can act. With neither, IsNoPms hides
            // the password row and the message is blanked.
            if (_dsnFound)
            {
                // Only the database password is asked for; the username defaults to "dba".
                IsNoPms = false;
                DetectedMessage = $"Found your Eaglesoft database ({_dsn}). Enter the database password below to finish connecting.";
            }
            else if (HasExisting)
            {
                IsNoPms = false;
                DetectedMessage = "Use your previous setup below to reconnect.";
            }
            else
            {
                IsNoPms = true;
                DetectedMessage = "";
            }
            RefreshCommands();
        }

        protected override Task OnPrimaryAsync()
        {
            // Repeats the busy and DSN checks, so a second call during a write, or a call without
            // a DSN, does nothing.
            if (IsBusy || !_dsnFound) return Task.CompletedTask;
            // A blank username falls back to dba; for example, "  sa " is sent as "sa". The
            // password is passed without trimming.
            var uid = string.IsNullOrWhiteSpace(DbUsername) ? "dba" : DbUsername.Trim();
            var pwd = DbPassword ?? "";
            return ApplyAndSyncAsync(conn => conn.WriteConnection(_dsn!, _dbisqlc, uid, pwd, Ctx.AgentConfigDir),
                                     "Saving your database connection…",
                                     "connect-db: wrote connection from entered credentials");
        }

        private Task ApplyExistingAsync(ExistingConfig cfg)
        {
            // Null when nothing was found on entry; in that case nothing is written.
            if (cfg == null) return Task.CompletedTask;
            // Copies every stored field, including the stored user and password, so the customer
            // types nothing on this path.
            return ApplyAndSyncAsync(conn => conn.WriteConnectionFull(cfg.Target, cfg.Dsn, cfg.Server, cfg.Database,
                                                                       cfg.Host, cfg.DbPort, cfg.DbisqlcPath,
                                                                       cfg.DbUser, cfg.DbPassword, Ctx.AgentConfigDir),
                                     "Reconnecting with your previous setup…", "connect-db: reused a previous setup");
        }

        private async Task BrowseAsync()
        {
            if (IsBusy) return;
            try
            {
                var dlg = new OpenFolderDialog { Title = "Select your previous TalroVia or telriria folder" };
                // ShowDialog returns bool?, so both cancel (false) and a null result end here
                // without changing the status.
                if (dlg.ShowDialog() != true) return;
                var cfg = ExistingAgentConfig.FromFolder(dlg.FolderName);
                // FromFolder gives null when the folder has no usable connection; the step stays
                // where it is and shows a blocked status.
                if (cfg == null)
                {
                    SetStatus(CheckStatus.Blocked, "That folder doesn't have a TalroVia connection (config/connection.json). Pick the folder that contains your old setup.");
                    return;
                }
                await ApplyExistingAsync(cfg);
            }
            catch (Exception ex)
            {
                // Covers failures from the dialog or from reading the folder. The log records only
                // the exception type name, not its message.
                SetStatus(CheckStatus.Blocked, "Couldn't read that folder. Please try another, or enter the password below.");
                Ctx.Logger.Warn("onboard_failed", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Shared by the password path and the reuse path. The write delegate receives a fresh
        /// AgentConfigWriter and does the actual save.
        /// </summary>
        private async Task ApplyAndSyncAsync(Action<AgentConfigWriter> write, string busyMessage, string logMessage)
        {
            // IsBusy is set first, so the commands and the primary button are refreshed into their
            // disabled state before the worker starts, and the busy guards then reject a second
            // save.
            IsBusy = true; RefreshCommands();
            SetStatus(CheckStatus.Checking, busyMessage);
            try
            {
                await Task.Run(() =>
                {
                    write(new AgentConfigWriter(Ctx.Logger));
                    // A missing supervisor or a failed restart is ignored, so a saved config still
                    // counts as success and the step moves on.
                    try { Ctx.Supervisor?.Restart(); } catch { }
                });
                Ctx.Logger.Info("agent_config_written", logMessage);
                // The password is cleared only after a successful write. On failure it stays in
                // place so the customer can retry.
                DbPassword = "";
                ClearPasswordRequested?.Invoke();
                Ctx.Navigator.GoToKey("sync");
            }
            catch (Exception ex)
            {
                // Any exception from the write lands here. Navigation is skipped and the step
                // shows a blocked status.
                SetStatus(CheckStatus.Blocked, "Couldn't save the connection just now. Please try again.");
                Ctx.Logger.Warn("onboard_failed", ex.GetType().Name);
            }
            finally { IsBusy = false; RefreshCommands(); }
        }

        private void ContactSupport()
        {
            // Opens a support mail link through the shell; any launch failure, such as having no
            // mail handler, is swallowed.
            try { Process.Start(new ProcessStartInfo { FileName = "mailto:support@helpdesk.example?subject=TalroVia%20Sync%20setup%20help", UseShellExecute = true }); }
            catch { }
        }
    }
}
