using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TalroVia.Onboard.App.Mvvm;
using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.State;
using TalroVia.Onboard.Core.Sync;

namespace TalroVia.Onboard.App.ViewModels;

/// <summary>
/// "Already set up? Log in" - the sign-in path for a returning user.
///
/// Confirms the owner email + password with the backend, then hands the resulting
/// agent token to the same hand-off the setup code uses: persist the onboarding
/// state (carrying the dashboard link), write the agent configuration, and begin
/// syncing. That is why login reconnects a computer without losing history - it is
/// the same connection path a fresh setup code produces, just authenticated with a
/// password instead of a code.
/// </summary>
public sealed class LoginViewModel : StepViewModelBase
{
    // Show the "Signing you in..." beat briefly so the click never feels instant or
    // empty, and the success beat long enough to feel like a payoff before the app
    // moves on - without making either feel artificial or slow.
    private static readonly TimeSpan WorkingBeat = TimeSpan.FromMilliseconds(650);
    /// <summary>
    /// WorkingBeat is a minimum: the delay runs alongside the backend call, so a slow call adds
    /// nothing to it.
    /// </summary>
    private static readonly TimeSpan SuccessBeat = TimeSpan.FromMilliseconds(520);

    // Loose check: something@something.tld. The backend does the real credential
    // check; this only keeps a malformed email away.
    private static readonly Regex EmailRx =
        new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public LoginViewModel(OnboardContext ctx) : base(ctx)
    {
    }

    public override string StepKey => "login";

    /// <summary>Login is its own destination, reached only from setup's entry fork.</summary>
    public override string StepLabel => "Log in";
    public override string Title => "Log in to resume syncing";
    public override string Subtitle => "Already set up TalroVia? Sign in with your dashboard email and password to reconnect this computer. Your data and history stay exactly as they are.";
    public override string PrimaryButtonText => "Log in";

    // Login is not an onboarding stage, so it is never offered in the stage stepper.
    public override bool ShowInStepper => false;

    /// <summary>A login screen is not the middle of a numbered flow, so the footer
    /// stepper is hidden.</summary>
    public override bool ShowStepper => false;

    /// <summary>
    /// Requiring Idle keeps the button disabled through Working and Success, so one click cannot
    /// sign in twice.
    /// </summary>
    public override bool CanPrimary => IsValid && _phase == ConfirmPhase.Idle;

    // The description tucked inside the panel - styled like the trial/access inputs.
    public string EmailLabel => "Work email";
    public string PasswordLabel => "Password";

    // Login is entered FROM the trial step's "Already have an account? Log in" link, so go
    // back to the trial step rather than the wizard's numeric previous.
    protected override void OnBack() => Ctx.Navigator.GoToKey("trial");

    /// <summary>
    /// Raised when the view should clear its password box. Done from the view rather
    /// than here because that control never exposes its contents for binding.
    /// </summary>
    public event Action? ClearPasswordRequested;


    private string _email = "";
    public string Email
    {
        get => _email;
        // IsValid depends on both fields, so each setter re-raises it and refreshes commands for
        // CanPrimary.
        set { if (SetField(ref _email, value)) { OnPropertyChanged(nameof(IsValid)); RefreshCommands(); } }
    }

    private string _password = "";
    public string Password
    {
        get => _password;
        set { if (SetField(ref _password, value)) { OnPropertyChanged(nameof(IsValid)); RefreshCommands(); } }
    }

    /// <summary>
    /// The email is trimmed before the match, so surrounding spaces do not fail it; the password is
    /// never trimmed and only needs to be non-empty.
    /// </summary>
    public bool IsValid => EmailRx.IsMatch((_email ?? "").Trim()) && !string.IsNullOrEmpty(_password);

    private ConfirmPhase _phase;
    public ConfirmPhase Phase
    {
        get => _phase;
        private set
        {
            if (SetField(ref _phase, value))
            {
                OnPropertyChanged(nameof(IsConfirming));
                OnPropertyChanged(nameof(IsSuccess));
                OnPropertyChanged(nameof(InputEnabled));
                OnPropertyChanged(nameof(StatusLabel));
                RefreshCommands();
            }
        }
    }

    public bool IsConfirming => _phase == ConfirmPhase.Working;
    public bool IsSuccess => _phase == ConfirmPhase.Success;

    /// <summary>The two fields lock the instant the button is pressed and only
    /// unlock again if the login is rejected.</summary>
    public bool InputEnabled => _phase == ConfirmPhase.Idle;

    public string StatusLabel => _phase == ConfirmPhase.Success ? "Signed in" : "Signing you in...";

    public override Task OnEnterAsync()
    {
        // A fresh entry starts the card clean: no password, nothing locked, no stale
        // rejection message.
        IsBusy = false;
        Phase = ConfirmPhase.Idle;
        // The field is written directly, skipping the setter, and the change is raised by hand
        // below.
        _password = "";
        OnPropertyChanged(nameof(Password));
        OnPropertyChanged(nameof(IsValid));
        // The view owns the password box's contents, so clearing _password alone would leave the
        // typed text on screen.
        ClearPasswordRequested?.Invoke();
        SetStatus(CheckStatus.Pending);
        RefreshCommands();
        return Task.CompletedTask;
    }

    protected override async Task OnPrimaryAsync()
    {
        // Inputs are snapshotted before the await so edits made during the call cannot change what
        // is sent.
        var email = (_email ?? "").Trim();
        var password = _password ?? "";
        // The IsBusy check guards against a second invocation that arrives before the phase has
        // switched.
        if (!IsValid || _phase != ConfirmPhase.Idle || IsBusy)
        {
            return;
        }

        IsBusy = true;
        Phase = ConfirmPhase.Working;
        SetStatus(CheckStatus.Pending);
        // Started before the request so the minimum beat overlaps network time rather than adding
        // to it.
        var minWork = Task.Delay(WorkingBeat);

        try
        {
            var resp = await Ctx.Backend.AgentLoginAsync(new AgentLoginRequest
            {
                Email = email,
                Password = password,
                AppVersion = Ctx.Config.AppVersion,
                MachineFingerprintHash = Ctx.Session.MachineFingerprintHash,
            });

            // Every rejection funnels through the same message (the backend hands
            // back one that covers an unknown email and a wrong password alike), so
            // the wizard never reveals which emails have an account.
            if (!resp.Ok || string.IsNullOrWhiteSpace(resp.AgentToken))
            {
                await minWork;
                Reject(resp.Error ?? resp.Message ?? "We couldn't sign you in. Check your email and password.");
                return;
            }

            // Setting Activation is what makes DoneViewModel report TrialConnected.
            Ctx.Session.Activation = resp;

            // Persist the connection NOW - the instant sign-in succeeds - so the
            // computer stays connected and can resume syncing on its own.
            new OnboardStateStore().Save(new OnboardState
            {
                PracticeId = resp.PracticeId,
                AgentToken = resp.AgentToken,
                ApiUrl = resp.ApiUrl,
                DashboardUrl = resp.DashboardUrl,
                OwnerEmail = resp.OwnerEmail ?? email,
                PracticeName = Ctx.Session.TrialPracticeName,
                ActivatedAt = DateTimeOffset.UtcNow.ToString("O"),
            });
            // The state file and agent config are both written before the success beat, so a crash
            // after this point still leaves the machine connected.
            new AgentConfigWriter(Ctx.Logger).WriteFromActivation(resp, resp.PracticeId, Ctx.AgentConfigDir);

            // Let the "Signed in" beat land before the app moves on.
            await minWork;
            // Success stays set after the finally block, so the inputs remain locked while the app
            // moves on.
            Phase = ConfirmPhase.Success;
            // Wipe the credentials before leaving this screen.
            _password = "";
            ClearPasswordRequested?.Invoke();
            await Task.Delay(SuccessBeat);

            // Hand off exactly like a setup-code activation.
            Ctx.BeginSync();
        }
        catch (BackendException)
        {
            await minWork;
            // Only BackendException is caught here; other exceptions propagate after the finally
            // block resets the phase.
            Reject("We could not reach TalroVia. Check your internet connection and try again.");
        }
        finally
        {
            IsBusy = false;
            // Only a failure from Working reverts to Idle; Success is left alone so the finished
            // screen is not reopened for input.
            if (_phase == ConfirmPhase.Working)
            {
                Phase = ConfirmPhase.Idle;
            }

            RefreshCommands();
        }
    }

    private void Reject(string message)
    {
        // Returning to Idle unlocks the inputs and re-enables the button for a retry.
        Phase = ConfirmPhase.Idle;
        // A rejected password must be retyped, not resubmitted from memory.
        _password = "";
        ClearPasswordRequested?.Invoke();
        SetStatus(CheckStatus.Fail, message);
    }
}
