using System;
using System.Windows.Input;

namespace Flasher.UI
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object>? _canExecute;

        public event EventHandler? CanExecuteChanged;

        public RelayCommand(Action<object> execute, Predicate<object>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate the command can always run. A null parameter reaches the delegates as
        /// null despite the '!'.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter!);

        public void Execute(object? parameter) => _execute(parameter!);
    }
}
