/*
 * Execute runs the stored action, and CanExecute calls the predicate or answers true when none was
 * given. Availability notices come only from CommandManager.RequerySuggested, never from this
 * class.
 */
using System;
using System.Windows.Input;

namespace LorvaTro
{
    /// <summary>
    /// Команда для кнопки. Доступность перепроверяется через CommandManager.
    /// </summary>
    public class Command : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public Command(Action execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // CommandManager keeps these handlers by weak reference, so a subscriber must hold its
            // own reference to stay registered.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
