/*
 * Exposes two commands. ShowMainForm publishes a ShowMainWindow message on a thread-pool task, so
 * the command returns without waiting for subscribers. Exit asks the application to shut down with
 * code 0.
 */
using Calabash.Common;
using Calabash.UI;
using bgm.Common;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;

namespace bgm.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(Calabash.UI.Common.IViewModel), "bgm.notifyicon", null)]
    public class NotifyIcon : Calabash.UI.ViewModel
    {
        private readonly IMessageBus messageBus;
        private readonly ICalabashApplication application;

        public NotifyIcon(IMessageBus messageBus, ICalabashApplication application)
        {
            this.messageBus = messageBus;
            this.application = application;
            this.ShowMainForm = new CalabashCommand(OnShowMainForm);
            this.Exit = new CalabashCommand(OnExit);
        }
        private void OnShowMainForm(object obj)
        {
            Task.Run(() =>
            {
                messageBus.Publish(new ShowMainWindow());
            });
        }
        /// <summary>
        /// Exceptions from Shutdown are swallowed, so a failed shutdown leaves the application
        /// running with no log entry.
        /// </summary>
        private void OnExit(object obj)
        {
            try
            {
                application.Shutdown(0);
            }
            catch { }
        }

        [Obfuscation(Exclude = true)]
        public ICommand ShowMainForm { get; }

        [Obfuscation(Exclude = true)]
        public ICommand Exit { get; }
    }
}
