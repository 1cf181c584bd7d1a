/*
 * Base for command registrars: a derived Register creates routed commands whose handlers are bound
 * to the Window class, so any window in the process can run them.
 */
using System.Windows;
using System.Windows.Input;

namespace Plugin.UI
{
  public abstract class CommandRegister : Abstract.ICommandRegister
  {
    public abstract void Register();

    /// <summary>
    /// With no can-execute handler, WPF treats the command as always executable.
    /// </summary>
    protected RoutedUICommand Register(string name, ExecutedRoutedEventHandler Exectued) => Register(name, Exectued, null);

    protected RoutedUICommand Register(string name, ExecutedRoutedEventHandler Exectued, CanExecuteRoutedEventHandler CanExectue)
    {
      var uiCommand = new RoutedUICommand("", name, typeof(Window)); // 由于需要全局暴露，此处必须专用window类，不可用this
      CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(uiCommand, Exectued, CanExectue));
      return uiCommand;
    }
  }
}
