using System.Text.RegularExpressions;
using TalroVia.Onboard.App.Mvvm;
using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.State;
using TalroVia.Onboard.Core.Sync;
using TalroVia.Onboard.Core.Util;

namespace TalroVia.Onboard.App.ViewModels
{
    /// <summary>Connect the new practice: practice name + email, then start a trial.</summary>
    public sealed class TrialSignupViewModel : StepViewModelBase
    {
        private string _practiceName = "";
        private string _email = "";
        private string? _detectedSoftwareNote;
        private ConfirmPhase _phase;

        public IReadOnlyList<string> TrustBadges { get; } =
            new[] { "Secure setup", "Encrypted connection", "Private to your practice" };

        // Personality beats — brief pauses so the confirmation reads as
        // progress, not an instant jolt.
        private static readonly TimeSpan WorkingBeat = TimeSpan.FromMilliseconds(650);
        private static readonly TimeSpan SuccessBeat = TimeSpan.FromMilliseconds(560);

        private static readonly Regex EmailRx = new(
            @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        public TrialSignupViewModel(OnboardContext ctx) : base(ctx) { }

        public override string StepKey => "trial";
        public override string StepLabel => "Practice";
        public override string Title => "Connect your practice";
        public override string Subtitle => "We'll securely verify your setup and prepare your dashboard.";
        public override string PrimaryButtonText => "Connect practice";
        public override bool ShowBack => true;
        public override bool ShowPrimary => false;
        /// <summary>
        /// Primary button is hidden (ShowPrimary is false), but CanPrimary still gates the command;
        /// it is false during Working and Success so the signup cannot be resubmitted.
        /// </summary>
        public override bool CanPrimary => IsValid && _phase == ConfirmPhase.Idle;

        protected override void OnBack() => Ctx.Navigator.GoToKey("connect-router");

        public string PracticeNameLabel => "Practice name";
        public string EmailLabel => "Work email";
        public string PracticeNamePlaceholder => "Bright Smile Dental";
        public string EmailPlaceholder => "name@practice.com";

        public string TrialNote => "";

        /// <summary>Quiet line naming the PMS software we'll connect, when the detect step found one.</summary>
        public string? DetectedSoftwareNote
        {
            get => _detectedSoftwareNote;
            private set => SetField(ref _detectedSoftwareNote, value);
        }

        /// <summary>
        /// The software note only appears on screen when there's something to say.
        /// </summary>
        public bool HasDetectedSoftware => !string.IsNullOrWhiteSpace(_detectedSoftwareNote);

        public string PracticeName
        {
            get => _practiceName;
            set
            {
                if (SetField(ref _practiceName, value))
                {
                    OnPropertyChanged(nameof(IsValid));
                    RefreshCommands();
                }
            }
        }

        public string Email
        {
            get => _email;
            set
            {
                if (SetField(ref _email, value))
                {
                    OnPropertyChanged(nameof(IsValid));
                    OnPropertyChanged(nameof(ShowEmailError));
                    RefreshCommands();
                }
            }
        }

        /// <summary>
        /// Email is trimmed before matching, so surrounding spaces never make it invalid; the name
        /// only needs one non-whitespace character.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(_practiceName) &&
            EmailRx.IsMatch((_email ?? "").Trim());

        /// <summary>
        /// An empty box shows no error, so the warning appears only once the user has typed
        /// something that fails the pattern.
        /// </summary>
        public bool ShowEmailError => !string.IsNullOrWhiteSpace(_email) && !EmailRx.IsMatch(_email.Trim());

        /// <summary>
        /// Single source of truth for the confirmation choreography. Every
        /// consumer — labels, button visibility, disabled button content, the
        /// busy spinner — derives from this, so nothing can be half-right.
        /// </summary>
        public ConfirmPhase Phase
        {
            get => _phase;
            private set
            {
                // Dependent properties are only re-raised on a real change, so setting the same
                // phase twice raises nothing.
                if (!SetField(ref _phase, value)) return;
                OnPropertyChanged(nameof(IsConfirming));
                OnPropertyChanged(nameof(IsSuccess));
                OnPropertyChanged(nameof(InputEnabled));
                OnPropertyChanged(nameof(StatusLabel));
                RefreshCommands();
            }
        }

        public bool IsConfirming => _phase == ConfirmPhase.Working;
        public bool IsSuccess => _phase == ConfirmPhase.Success;

        /// <summary>Drives IsEnabled/IsReadOnly on the confirmation card — off otherwise.</summary>
        public bool InputEnabled => _phase == ConfirmPhase.Idle;

        public string StatusLabel => _phase == ConfirmPhase.Success ? "Connected" : "Starting your trial...";

        /// <summary>
        /// Re-entering the step (after Back or GoToKey) always resets to Idle with a cleared
        /// status, so a prior rejection or half-run confirmation never carries over.
        /// </summary>
        public override Task OnEnterAsync()
        {
            IsBusy = false;
            Phase = ConfirmPhase.Idle;
            SetStatus(CheckStatus.NotStarted, null);

            // Name the software already selected for this practice.
            var name = SoftwareLabelFor(Ctx.SelectedPmsType);
            DetectedSoftwareNote = string.IsNullOrEmpty(name) ? null : $"Connecting {name}";
            OnPropertyChanged(nameof(HasDetectedSoftware));
            RefreshCommands();
            return Task.CompletedTask;
        }

        /// <summary>Product name for a routed PMS; empty when we can't be sure.</summary>
        private static string SoftwareLabelFor(string? pmsType) => (pmsType ?? "").Trim().ToLowerInvariant() switch
        {
            "eaglesoft" => "Eaglesoft",
            "opendental" => "Open Dental",
            "dentrix" => "Dentrix",
            "dentrix-ascend" => "Dentrix Ascend",
            _ => ""
        };

        protected override async Task OnPrimaryAsync()
        {
            // Values are captured before the guard, so later edits to the bound fields cannot
            // change what is sent; the inputs are also disabled once Phase leaves Idle.
            var name = (_practiceName ?? "").Trim();
            var email = (_email ?? "").Trim();
            // IsBusy is checked too because the phase guard alone does not cover a call arriving
            // while another path holds the busy flag.
            if (!IsValid || _phase != ConfirmPhase.Idle || IsBusy) return;

            IsBusy = true;
            Phase = ConfirmPhase.Working;
            SetStatus(CheckStatus.NotStarted, null);

            // Minimum on-screen time for the anticipation beat — overlaps the
            // network calls, so it adds no dead air.
            Task minWork = Task.Delay(WorkingBeat);

            try
            {
                // The selected PMS software wins; detection is advisory only.
                // Eaglesoft is the default when detection finds nothing.
                var software = "eaglesoft";
                // The already-selected PMS type is sent as it stands, without passing through
                // SoftwareLabelFor, so unknown values still reach the backend.
                if (!string.IsNullOrWhiteSpace(Ctx.SelectedPmsType))
                {
                    software = Ctx.SelectedPmsType!;
                }
                else
                {
                    try
                    {
                        // Detection runs off the UI thread; any exception leaves the default
                        // "eaglesoft" in place rather than failing the signup.
                        var mapped = await Task.Run(() => PmsRouter.PmsTypeFor(PmsRouter.DetectChoice()));
                        if (!string.IsNullOrWhiteSpace(mapped)) software = mapped!;
                    }
                    catch
                    {
                        /* advisory only */
                    }
                }

                var signup = await Ctx.Backend.TrialSignupAsync(new TrialSignupRequest
                {
                    PracticeName = name,
                    Email = email,
                    Software = software
                });
                // A missing code counts as failure even when Ok is true, because activation cannot
                // proceed without it.
                if (!signup.Ok || string.IsNullOrWhiteSpace(signup.Code))
                {
                    await minWork; // do not flash success behind the rejection
                    Reject(signup.Error ?? "We couldn't start your trial. Please try again.");
                    return;
                }

                // Synchronous code-plus-fingerprint handoff straight into activation —
                // no email round trip inside the wizard flow.
                var activation = await Ctx.Backend.ActivateAsync(new ActivateRequest
                {
                    Code = signup.Code,
                    AppVersion = Ctx.Config.AppVersion,
                    MachineFingerprintHash = Ctx.Session.MachineFingerprintHash
                });
                if (!activation.Ok)
                {
                    await minWork;
                    Reject(activation.Error ?? activation.Message ?? "We couldn't activate your trial. Please try again.");
                    return;
                }

                // Session is only written after both calls succeed, so a failed activation leaves
                // no partial trial data in the session.
                Ctx.Session.TrialPracticeName = name;
                Ctx.Session.Activation = activation;
                Ctx.Session.OnboardCodeRaw = signup.Code;
                Ctx.Session.OnboardCodeMasked = Hashing.MaskCode(signup.Code);

                // Log the practice straight in — a trial is self-serve, so there is no
                // separate login step. Persist the onboard state, then write the
                // agent config so the agent can start syncing this practice.
                new OnboardStateStore().Save(new OnboardState
                {
                    PracticeId = activation.PracticeId,
                    AgentToken = activation.AgentToken,
                    ApiUrl = activation.ApiUrl,
                    DashboardUrl = activation.DashboardUrl,
                    OwnerEmail = activation.OwnerEmail ?? email,
                    TrialEndsAt = signup.TrialEndsAt,
                    PracticeName = name,
                    OnboardCode = Hashing.MaskCode(signup.Code),
                    ActivatedAt = DateTimeOffset.UtcNow.ToString("O"),
                });
                new AgentConfigWriter(Ctx.Logger).WriteFromActivation(activation, activation.PracticeId, Ctx.AgentConfigDir);

                // Awaited on every exit path so Working never flips to Success or Idle before 650
                // ms have passed.
                await minWork; // hold the working state through the full beat
                Phase = ConfirmPhase.Success;  // "Connected" — a quiet, confident beat
                await Task.Delay(SuccessBeat);

                // Advance straight into Sync.
                Ctx.BeginSync();
            }
            catch (BackendException)
            {
                await minWork;
                Reject("We could not reach TalroVia. Check your internet connection and try again.");
            }
            finally
            {
                IsBusy = false;
                // Only resets from Working; Reject has already set Idle, and a completed Success
                // is left showing.
                if (_phase == ConfirmPhase.Working) Phase = ConfirmPhase.Idle; // safety net on exception paths
                RefreshCommands();
            }
        }

        /// <summary>
        /// A fast failed confirmation is still a confirmation — amber
        /// in the status line, with the inputs right there to fix the problem.
        /// </summary>
        private void Reject(string message)
        {
            Phase = ConfirmPhase.Idle;
            SetStatus(CheckStatus.Warning, message);
        }
    }
}
