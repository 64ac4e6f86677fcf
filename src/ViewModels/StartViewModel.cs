/*
 * Drives the activation-code entry step. Typed or pasted text is normalized into at most twelve
 * uppercase letters and digits grouped by dashes, mirrored into twelve display slots, and checked
 * with the backend automatically once all twelve are present. Every change to the code or the
 * phase rebuilds the slot list and refreshes commands, so the slots always match both.
 * Confirmation moves the phase from Idle to Working, then either to Success followed by
 * navigation, or back to Idle with a warning, a shake and a refocus. Back leaves for the trial
 * step rather than the previous step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Onboard.App.Mvvm;
using TalroVia.Onboard.Core.Backend;
using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Util;

namespace TalroVia.Onboard.App.ViewModels;

public sealed class StartViewModel : StepViewModelBase
{
    /// <summary>
    /// Number of letters or digits in a complete code; FormatCode truncates at this count and
    /// IsCodeComplete tests against it.
    /// </summary>
    private const int SlotCount = 12;
    /// <summary>
    /// Characters per dash-separated group, so a full code reads XXXX-XXXX-XXXX and the fourth and
    /// eighth slots are marked as group ends.
    /// </summary>
    private const int GroupSize = 4;

    public IReadOnlyList<string> SafetyBullets { get; } =
        ["No database writes", "No practice management changes", "Schema and diagnostics only", "Encrypted upload to TalroVia"];

    private string _code = "";
    public StartViewModel(OnboardContext ctx) : base(ctx)
    {
        // Seeds twelve empty slots so the bound list is never null before the first code change;
        // with an empty code in Idle, only the first slot is Active.
        _slots = BuildSlots("", ConfirmPhase.Idle);
        ShowHelpCommand = new RelayCommand(_ => ShowHelp = true);
        HideHelpCommand = new RelayCommand(_ => ShowHelp = false);
    }
    // tiny helper panel shown when the user can't find their code.
    private bool _showHelp;
    public bool ShowHelp { get => _showHelp; set => SetField(ref _showHelp, value); }
    public RelayCommand ShowHelpCommand { get; }
    public RelayCommand HideHelpCommand { get; }
    public string HelpTitle => "Where's my code?";
    public string HelpBody =>
        "Your activation code was emailed to the address you registered with on our website. " +
        "Check that inbox (including spam or junk). Still can't find it? Email support@company.example " +
        "and we'll get you set up.";
    public event Action? ShakeRequested;
    public event Action? FocusRequested;
    public override string StepKey => "start";
    public override string StepLabel => "Code";
    public override string Title => "Connect your practice securely";
    public override string Subtitle => "Enter the activation code provided by TalroVia. We'll verify it automatically.";
    public override bool ShowPrimary => false;   // confirmation is automatic
    public override bool ShowBack => true;
    public override bool ShowInStepper => false;
    /// <summary>
    /// Still gates PrimaryCommand even though its button is hidden; the base command also requires
    /// IsBusy to be false.
    /// </summary>
    public override bool CanPrimary => IsCodeComplete && _phase == ConfirmPhase.Idle;
    public string HelperCopy => "Paste or type your 12-character code.";
    public string HelpLinkCopy => "Need help finding your code?";
    public string SafetyTitle => "Read-only by design";
    public string OnboardCode
    {
        get => _code;
        set
        {
            // Stores the normalized form, so spaces and lowercase are cleaned before binding. When
            // normalization yields the current value nothing else runs, which keeps a repeated
            // paste from starting a second confirmation.
            if (!SetField(ref _code, FormatCode(value))) return;
            RebuildSlots();
            OnPropertyChanged(nameof(IsCodeComplete));
            RefreshCommands();
            // Runs last so the slots and completeness already match the new code when confirmation
            // starts.
            MaybeAutoConfirm();
        }
    }

    private IReadOnlyList<CodeSlot> _slots;
    public IReadOnlyList<CodeSlot> Slots { get => _slots; private set => SetField(ref _slots, value); }

    /// <summary>
    /// The setter never stores more than twelve, so in practice this is true only at exactly
    /// twelve.
    /// </summary>
    public bool IsCodeComplete => CountAlnum(_code) >= SlotCount;

    private ConfirmPhase _phase;
    public ConfirmPhase Phase
    {
        get => _phase;
        private set
        {
            // All phase-derived properties and the slots are recomputed here, which is why phase
            // changes must go through this setter rather than the field.
            if (!SetField(ref _phase, value)) return;
            OnPropertyChanged(nameof(IsConfirming));
            OnPropertyChanged(nameof(IsSuccess));
            OnPropertyChanged(nameof(IsBusyConfirming));
            OnPropertyChanged(nameof(InputEnabled));
            OnPropertyChanged(nameof(StatusLabel));
            RebuildSlots();
            RefreshCommands();
        }
    }

    public bool IsConfirming => _phase == ConfirmPhase.Working;
    public bool IsSuccess => _phase == ConfirmPhase.Success;
    public bool IsBusyConfirming => _phase != ConfirmPhase.Idle;
    public bool InputEnabled => _phase == ConfirmPhase.Idle;
    /// <summary>
    /// Any phase other than Success yields the working text, Idle included.
    /// </summary>
    public string StatusLabel => _phase == ConfirmPhase.Success ? "Confirmed" : "Confirming your key...";

    private void RebuildSlots() => Slots = BuildSlots(_code, _phase);

    public override Task OnEnterAsync()
    {
        IsBusy = false;
        // Clears the code through the field, passing OnboardCode as the changed property, so no
        // formatting or auto-confirm runs during the reset.
        SetField(ref _code, "", nameof(OnboardCode));
        RebuildSlots();
        Phase = ConfirmPhase.Idle;
        OnPropertyChanged(nameof(IsCodeComplete));
        SetStatus(CheckStatus.Idle, null);
        RefreshCommands();
        // Asks the view to put focus in the code boxes on every entry to the step.
        FocusRequested?.Invoke();
        return Task.CompletedTask;
    }

    // Autonomous confirmation stays on this screen: focus remains in the code
    // boxes, slots update as the user types, no primary navigation occurs.
    private void MaybeAutoConfirm()
    {
        // Declining while IsBusy keeps a confirmation in flight from being duplicated. The
        // discarded task goes through RunPrimaryAsync, whose catch turns unexpected exceptions
        // into an error status.
        if (IsCodeComplete && _phase == ConfirmPhase.Idle && !IsBusy)
            _ = RunPrimaryAsync();
    }

    protected override Task OnPrimaryAsync() => ConfirmAsync();

    private async Task ConfirmAsync()
    {
        var raw = _code.Trim();
        // Repeats the checks because both PrimaryCommand and auto-confirm reach this method.
        if (CountAlnum(raw) < SlotCount || _phase != ConfirmPhase.Idle || IsBusy) return;
        // Busy is set before yielding, so a second trigger during the yield is stopped by the
        // guard; the yield lets the caller, such as the OnboardCode setter, return before the
        // backend work begins.
        IsBusy = true;
        await Task.Yield();
        if (PreviewCodes.IsPreview(raw)) Ctx.EnablePreviewMode();
        Phase = ConfirmPhase.Working;
        SetStatus(CheckStatus.Idle, null);
        // Started before the backend call so the two overlap: a 300 ms response still shows
        // Working for 850 ms in total, while a 2 s response adds no delay.
        var minWork = Task.Delay(WorkingBeat);
        try
        {
            Ctx.Session.OnboardCodeRaw = raw;
            Ctx.Session.OnboardCodeMasked = Hashing.MaskCode(raw);
            Ctx.Logger.Info("code_validation_started");
            var resp = await Ctx.Backend.ValidateCodeAsync(new ValidateCodeRequest
            {
                OnboardCode = raw,
                AppVersion = Ctx.Config.AppVersion,
                MachineFingerprintHash = Ctx.Session.MachineFingerprintHash,
            });
            Ctx.Session.Validation = resp;
            // Awaited only after the response is stored, so Session.Validation is set even while
            // the delay is still running.
            await minWork;

            if (resp.Valid)
            {
                Ctx.Logger.Info("code_validation_succeeded");
                Phase = ConfirmPhase.Success;
                await Task.Delay(SuccessBeat);
                Ctx.Navigator.GoToKey("confirm");
            }
            else if (CodeStatuses.IsConsumed(resp.CodeStatus))
            {
                Ctx.Logger.Info("code_validation_failed", "already completed");
                // A consumed code shows the same success animation but jumps to the done step
                // instead of confirm.
                Phase = ConfirmPhase.Success;
                await Task.Delay(SuccessBeat);
                Ctx.Navigator.GoToKey("done");
            }
            else
            {
                // Blocked codes get the no-longer-active fallback and all other statuses get the
                // not-found one; a server message replaces either.
                var msg = !CodeStatuses.IsBlocked(resp.CodeStatus)
                    ? (resp.Message ?? "We could not find that activation code. Please double-check it with your TalroVia contact.")
                    : (resp.Message ?? "This activation code is no longer active. Contact TalroVia for a new code.");
                Reject(msg);
            }
        }
        catch (BackendException)
        {
            // Only BackendException lands here; other exceptions pass to RunPrimaryAsync's generic
            // error. The minimum working time is still honoured before the warning appears.
            Ctx.Logger.Warn("code_validation_failed", "transport");
            await minWork;
            Reject("We could not reach TalroVia. Check your connection and try again.");
        }
        finally
        {
            IsBusy = false;
            // Resets a phase left at Working by any other exception. Success is kept so the slots
            // stay in their success state through navigation, and Reject has already returned to
            // Idle.
            if (_phase == ConfirmPhase.Working) Phase = ConfirmPhase.Idle;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Back goes to the trial step by key instead of to the previous wizard step.
    /// </summary>
    protected override void OnBack() => Ctx.Navigator.GoToKey("trial");

    private void Reject(string message)
    {
        // Idle comes first so input is enabled again, then the view is asked to shake and refocus;
        // the entered code is left in place for correction.
        Phase = ConfirmPhase.Idle;
        SetStatus(CheckStatus.Warning, message);
        ShakeRequested?.Invoke();
        FocusRequested?.Invoke();
    }

    // ── formatting ────────────────────────────────────────────────

    private static string FormatCode(string? input)
    {
        // Example: "ab12 cd34-ef56gh" becomes "AB12-CD34-EF56". Spaces and the typed dash are
        // dropped, a dash goes before the fifth and ninth kept characters, and "gh" is cut off at
        // twelve.
        if (string.IsNullOrEmpty(input)) return "";
        var sb = new System.Text.StringBuilder();
        int count = 0;
        foreach (var c in input.ToUpperInvariant())
        {
            if (!char.IsLetterOrDigit(c)) continue;
            if (count > 0 && count % GroupSize == 0) sb.Append('-');
            sb.Append(c);
            if (++count >= SlotCount) break;
        }
        return sb.ToString();
    }

    private static IReadOnlyList<CodeSlot> BuildSlots(string code, ConfirmPhase phase)
    {
        // Strips the dashes so slot i shows the i-th code character.
        var raw = new string(code.Where(char.IsLetterOrDigit).ToArray());
        bool working = phase == ConfirmPhase.Working;
        bool success = phase == ConfirmPhase.Success;
        var slots = new List<CodeSlot>(SlotCount);
        for (int i = 0; i < SlotCount; i++)
        {
            bool filled = i < raw.Length;
            // Active marks the next slot to type into, and only in Idle; at twelve characters no
            // slot is active. GroupEnd is true at indices 3 and 7 but not 11, so no separator
            // follows the last slot.
            slots.Add(new CodeSlot
            {
                Glyph = filled ? raw[i].ToString() : "",
                Filled = filled,
                Active = phase == ConfirmPhase.Idle && i == raw.Length,
                Working = filled && working,
                Success = filled && success,
                GroupEnd = (i + 1) % GroupSize == 0 && i != SlotCount - 1,
            });
        }
        return slots;
    }

    private static int CountAlnum(string s) => s.Count(char.IsLetterOrDigit);

    /// <summary>
    /// WorkingBeat is the minimum time the Working state shows; SuccessBeat is the pause on Success
    /// before navigating.
    /// </summary>
    private static readonly TimeSpan WorkingBeat = TimeSpan.FromMilliseconds(850);
    private static readonly TimeSpan SuccessBeat = TimeSpan.FromMilliseconds(620);
}
