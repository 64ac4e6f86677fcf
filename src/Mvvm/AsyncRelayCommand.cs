using System.Windows.Input;

namespace TalroVia.Onboard.App.Mvvm
{
    /// <summary>
    /// Async command with built-in re-entrancy guard: a second Execute while the
    /// first is running is ignored, so a double-click can never issue the
    /// same request twice.
    /// </summary>
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool>? _canExecute;
        private bool _running;

        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Reports false while running, so bound buttons disable themselves for the duration.
        /// </summary>
        public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke() ?? true);

        /// <summary>
        /// async void: an exception from the delegate is not observed by the caller; finally still
        /// clears the running flag first.
        /// </summary>
        public async void Execute(object? parameter)
        {
            if (!CanExecute(parameter)) return;
            _running = true;
            // Raised right after setting the flag so the UI disables the button before the first
            // await yields.
            RaiseCanExecuteChanged();
            try
            {
                await _execute();
            }
            finally
            {
                _running = false;
                RaiseCanExecuteChanged();
            }
        }

        public event EventHandler? CanExecuteChanged;

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
