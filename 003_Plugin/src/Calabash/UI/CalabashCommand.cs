/*
 * Wraps delegates as an ICommand; without a predicate the command can always run, and
 * CanExecuteChanged is tied to WPF's CommandManager, so bound controls re-query it whenever
 * RequerySuggested is raised.
 */
using System;
using System.Windows.Input;

namespace Calabash.UI
{
    public class CalabashCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public CalabashCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // RequerySuggested holds its handlers weakly, so a subscriber has to keep its own
            // reference to the handler.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);

        public void Execute(object parameter) => execute(parameter);
    }
}
