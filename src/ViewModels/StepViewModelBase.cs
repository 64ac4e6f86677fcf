/*
 * Provides the common state of a wizard step: header and footer copy, stepper visibility, a busy
 * flag, an inline status message and two commands. PrimaryCommand runs OnPrimaryAsync through
 * RunPrimaryAsync, and OnPrimaryAsync advances the wizard unless a step overrides it; BackCommand
 * runs OnBack. Both commands are disabled while busy. Subclasses call RefreshCommands after
 * changing anything the commands' conditions read.
 */
using System;
using System.Threading.Tasks;
using TalroVia.Onboard.App.Mvvm;
using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.App.ViewModels;

/// <summary>
/// Shared behavior for wizard steps: busy flag, inline status message, step state,
/// and a default primary action that advances the wizard.
/// </summary>
public abstract class StepViewModelBase : ObservableObject
{
    public abstract string StepKey { get; }
    public abstract string StepLabel { get; }   // short stepper label
    public abstract string Title { get; }        // wizard header title
    public virtual string? Subtitle => null;     // wizard header subtitle
    public virtual string PrimaryButtonText => "Continue";
    public virtual bool ShowPrimary => true;
    public virtual bool ShowBack => true;
    public virtual bool CanPrimary => true;
    /// <summary>
    /// The footer is hidden only when a step shows neither button.
    /// </summary>
    public bool ShowFooter => ShowPrimary || ShowBack;
    public virtual bool ShowInStepper => true;
    public virtual bool ShowStepper => true;
    public virtual bool IsDashboardStep => false;
    public virtual System.Windows.Controls.ScrollBarVisibility ContentScrollBars =>
        System.Windows.Controls.ScrollBarVisibility.Disabled;

    /// <summary>
    /// Not assigned or read anywhere in this class.
    /// </summary>
    public int StepNumber { get; set; }

    private StepState _stepState;
    public StepState StepState
    {
        get => _stepState;
        set
        {
            // IsActiveStep is derived, so it is notified only when the state actually changes.
            if (SetField(ref _stepState, value))
                OnPropertyChanged(nameof(IsActiveStep));
        }
    }
    public bool IsActiveStep => _stepState == StepState.Active;

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // A busy change re-evaluates both commands, since each can-execute check includes
            // !IsBusy.
            if (SetField(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsInteractive));
                RefreshCommands();
            }
        }
    }
    public bool IsInteractive => !_isBusy;

    private string? _statusMessage;
    public string? StatusMessage { get => _statusMessage; set => SetField(ref _statusMessage, value); }

    private CheckStatus _statusKind;
    public CheckStatus StatusKind { get => _statusKind; set => SetField(ref _statusKind, value); }

    public AsyncRelayCommand PrimaryCommand { get; }
    public RelayCommand BackCommand { get; }

    protected OnboardContext Ctx { get; }
    protected StepViewModelBase(OnboardContext ctx)
    {
        Ctx = ctx;
        // The can-execute checks read computed virtual properties, so they depend on
        // RefreshCommands being called when those inputs change.
        PrimaryCommand = new AsyncRelayCommand(RunPrimaryAsync, () => CanPrimary && !IsBusy);
        BackCommand = new RelayCommand(_ => OnBack(), _ => ShowBack && !IsBusy);
    }

    /// <summary>Default back = previous wizard step. Overridden where there's an in-step pre-step.</summary>
    protected virtual void OnBack() => Ctx.Navigator.Back();

    /// <summary>Called when the step becomes active.</summary>
    public virtual Task OnEnterAsync() => Task.CompletedTask;

    /// <summary>Default: advance the wizard. Steps with logic override this.</summary>
    protected virtual Task OnPrimaryAsync()
    {
        Ctx.Navigator.Advance();
        return Task.CompletedTask;
    }

    protected async Task RunPrimaryAsync()
    {
        // Catches every exception so a failing step shows a generic error instead of propagating;
        // only the exception type name is logged, not its message.
        try { await OnPrimaryAsync(); }
        catch (Exception ex)
        {
            SetStatus(CheckStatus.Error, "Something went wrong. Please try again.");
            Ctx.Logger.Error("onboard_failed", ex.GetType().Name);
        }
    }

    /// <summary>
    /// The message defaults to null, which clears any earlier text.
    /// </summary>
    protected void SetStatus(CheckStatus kind, string? message = null)
    {
        StatusKind = kind;
        StatusMessage = message;
    }

    /// <summary>Raises change notifications for the step's copy and refreshes its commands.</summary>
    protected void RaiseCopyChanged()
    {
        // For steps whose copy depends on their state; ShowFooter is raised too because it derives
        // from ShowPrimary and ShowBack.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(PrimaryButtonText));
        OnPropertyChanged(nameof(ShowPrimary));
        OnPropertyChanged(nameof(ShowBack));
        OnPropertyChanged(nameof(ShowFooter));
        RefreshCommands();
    }

    protected void RefreshCommands()
    {
        PrimaryCommand.RaiseCanExecuteChanged();
        BackCommand.RaiseCanExecuteChanged();
    }
}
