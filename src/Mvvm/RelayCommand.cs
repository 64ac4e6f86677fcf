/*
 * Adapts a delegate to WPF's ICommand. CanExecute uses the optional predicate and is true when
 * there is none. Execute checks CanExecute again, so a direct call does nothing when the command
 * is disallowed.
 */
using System.Windows.Input;

namespace TalroVia.Onboard.App.Mvvm
{
    /// <summary>Synchronous command over a delegate, with an optional can-execute check.</summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter)
        {
            if (CanExecute(parameter)) _execute(parameter);
        }

        /// <summary>
        /// This fires only when RaiseCanExecuteChanged is called, which prompts bound controls to
        /// query CanExecute again.
        /// </summary>
        public event EventHandler? CanExecuteChanged;

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
