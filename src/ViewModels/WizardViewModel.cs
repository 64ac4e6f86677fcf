using TalroVia.Onboard.App.Mvvm;

namespace TalroVia.Onboard.App.ViewModels
{
    /// <summary>Drives the wizard step list, progress and cross-step navigation.</summary>
    public sealed class WizardViewModel : ObservableObject
    {
        private readonly IReadOnlyList<StepViewModelBase> _steps;
        private int _index;

        public WizardViewModel(IReadOnlyList<StepViewModelBase> steps, string appVersion)
        {
            _steps = steps;
            AppVersion = appVersion;
            // Only steps flagged for the stepper get a rail node.
            StepperSteps = _steps.Where(s => s.ShowInStepper).ToList();
            // Every step is numbered in order, starting at 1.
            for (int i = 0; i < _steps.Count; i++) _steps[i].StepNumber = i + 1;
            UpdateStepStates();
            // Fire-and-forget; SafeEnter swallows errors so a failing first step cannot crash
            // construction.
            _ = SafeEnter(Current);
        }

        public IReadOnlyList<StepViewModelBase> Steps => _steps;

        /// <summary>The steps the dot rail draws.</summary>
        public IReadOnlyList<StepViewModelBase> StepperSteps { get; }
        public string AppVersion { get; }

        /// <summary>Raised when the guided flow finishes (return to tray).</summary>
        public event Action? CloseRequested;

        public int CurrentIndex
        {
            get => _index;
            private set
            {
                if (!SetField(ref _index, value)) return;
                OnPropertyChanged(nameof(Current));
                OnPropertyChanged(nameof(Progress));
                OnPropertyChanged(nameof(ProgressLabel));
                OnPropertyChanged(nameof(ShowLoginLink));
                UpdateStepStates();
            }
        }

        public StepViewModelBase Current => _steps[_index];
        public int StepCount => _steps.Count;

        /// <summary>The top-right link shows only on the start and trial steps.</summary>
        public bool ShowLoginLink => Current.StepKey is "trial" or "start";
        /// <summary>
        /// 0 to 1 across the steps; with 5 steps, index 2 gives 2/4 = 0.5. A single step (or none)
        /// yields 0 to avoid dividing by zero.
        /// </summary>
        public double Progress => StepCount <= 1 ? 0 : (double)_index / (StepCount - 1);
        public string ProgressLabel => $"Step {_index + 1} of {StepCount}";

        public void Advance()
        {
            if (_index >= _steps.Count - 1) return;
            CurrentIndex = _index + 1;
            _ = SafeEnter(Current);
        }

        public void Back()
        {
            if (_index <= 0) return;
            CurrentIndex = _index - 1;
            _ = SafeEnter(Current);
        }

        /// <summary>Jump to a step by key — used when the flow branches.</summary>
        public void GoToKey(string stepKey)
        {
            for (var i = 0; i < _steps.Count; i++)
            {
                if (string.Equals(_steps[i].StepKey, stepKey, StringComparison.OrdinalIgnoreCase))
                {
                    // Jumping to the current index still re-runs OnEnterAsync, even though
                    // CurrentIndex raises nothing.
                    CurrentIndex = i;
                    _ = SafeEnter(Current);
                    return;
                }
            }
        }

        public void Finish() => CloseRequested?.Invoke();

        private static async Task SafeEnter(StepViewModelBase step)
        {
            try { await step.OnEnterAsync(); }
            catch { /* entry refresh is best-effort */ }
        }

        private void UpdateStepStates()
        {
            for (var i = 0; i < _steps.Count; i++)
                _steps[i].StepState = i < _index ? StepState.Done
                    : i == _index ? StepState.Active
                    : StepState.Upcoming;
        }
    }
}
