/*
 * Tray-icon view model registered under the "plugin.window.NotifyIcon" key. Its title comes from
 * the host configuration's AppTitle. It exposes two commands: one brings the main window forward
 * through App.ForceShow, and one shuts the application down.
 */
using Calabash.Common;
using Calabash.UI;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Plugin.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(Calabash.UI.Common.IViewModel), "plugin.window.NotifyIcon")]
    public class NotifyIcon : ViewModel
    {
        private readonly ICalabashApplication application;

        public NotifyIcon(ICalabashApplication application, IApplicationHostConfigure applicationHostConfigure)
        {
            this.application = application;
            // Read once at construction; Title has no setter, so later changes to AppTitle are not
            // reflected.
            this.Title = applicationHostConfigure.AppTitle;
            ShowMainForm = new CalabashCommand(this.OnShowMainForm);
            Exit = new CalabashCommand(this.OnExit);
        }

        private void OnShowMainForm(object obj)
        {
            (Application.Current as App).ForceShow();
        }

        private void OnExit(object obj)
        {
            try
            {
                // Exit code 0; any exception thrown during shutdown is swallowed, so the command
                // never propagates an error to the menu.
                application.Shutdown(0);
            }
            catch { }
        }

        [Obfuscation(Exclude = true)]
        public ICommand ShowMainForm { get; }

        [Obfuscation(Exclude = true)]
        public ICommand Exit { get; }

        [Obfuscation(Exclude = true)]
        public string Title { get; }
    }
}
