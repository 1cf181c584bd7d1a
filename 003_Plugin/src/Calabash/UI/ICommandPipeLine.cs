using System.Collections.Generic;
using System.Windows.Input;

namespace Calabash.UI
{
    public interface ICommandPipeLine
    {
        RoutedUICommand Regist(string commandName);
    }

    /// <summary>
    /// Handles the routed commands of the names it gives.
    /// </summary>
    public interface ICommandConsumer
    {
        IEnumerable<string> CommandNames { get; }
        void CanExecute(object sender, CanExecuteRoutedEventArgs e);
        void Executed(object sender, ExecutedRoutedEventArgs e);
    }
}
