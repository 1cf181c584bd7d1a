/*
 * Wires the app's WPF routed commands to handlers and stores each resulting command in a static
 * property of AppCommands, so UI elements can bind to them once Register has run. Handlers share
 * the services passed to the constructor. The theme provider and system-setting service are
 * fetched from the service provider on first use and cached in fields. The last log window is kept
 * so a later request can bring it back instead of opening a second one. Errors from shell launches
 * and from showing the exit dialog are logged and not rethrown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using Calabash.Util.Win32;
using Plugin.Abstract;
using Plugin.Abstract.Services;
using Plugin.Common;

namespace Plugin.UI.Commands
{
    /// <summary>
    /// Marked for singleton injection, so the cached services and the log window field are shared
    /// by every invocation of these commands.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class AppCommandRegister : CommandRegister, IDisposable
    {
        private readonly ILogger logger;
        private readonly IMessageBus messageBus;
        private readonly ICalabashServiceProvider calabashServiceProvider;
        private readonly ICalabashModule module;
        private readonly ICalabashToastHelper calabashToastHelper;
        private readonly IUserService userService;
        private readonly IAppConfigure appConfigure;
        private readonly IMessageBoxHelper messageBoxHelper;
        /// <summary>
        /// Filled on first use rather than injected, then reused.
        /// </summary>
        private ISysSettingService sysSettingService;
        private IThemeProvider themeProvider;
        /// <summary>
        /// Last log window created; reused only while it still has a presentation source.
        /// </summary>
        private Window logWindow;

        public AppCommandRegister(ILoggerProvider loggerProvider, IMessageBus messageBus,
            ICalabashServiceProvider calabashServiceProvider, IMessageBoxHelper messageBoxHelper,
            ICalabashModule module, ICalabashToastHelper calabashToastHelper, IUserService userService,
            IAppConfigure appConfigure)
        {
            logger = loggerProvider.GetLogger(this.GetType().Name);
            this.module = module;
            this.calabashToastHelper = calabashToastHelper;
            this.userService = userService;
            this.appConfigure = appConfigure;
            this.messageBoxHelper = messageBoxHelper;
            this.messageBus = messageBus;
            this.calabashServiceProvider = calabashServiceProvider;
        }

        public override void Register()
        {
            // Each Register call pairs a command name with its handler, and the returned command
            // is published through AppCommands.
            AppCommands.Exit = Register("plugin.window.exit", Exit);
            AppCommands.OpenUrl = Register("plugin.common.OpenUrl", OpenUrl);
            AppCommands.Login = Register("plugin.window.Login", LoginHandler);
            AppCommands.Logout = Register("plugin.common.Logout", LogoutHandler);
            AppCommands.OpenLogWindow = Register("plugin.window.OpenLogWindow", OpenLogWindowHandler);
            AppCommands.ChangeTheme = Register("plugin.common.ChangeTheme", ChangeThemeHandler);
            AppCommands.CommonWindowClose = Register("plugin.common.window.CommonClose", CommonWindowCloseHandler);
            AppCommands.OpenLogDirectory =
                Register("plugin.common.function.OpenLogDirectory", OpenLogDirectoryHandler);
        }

        private void OpenLogDirectoryHandler(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // The log folder is the "logs" subdirectory of the application data path, joined
                // with a backslash.
                var folder = appConfigure.ApplicationDataPath + "\\logs";
                // The "explore" verb opens the folder in a file explorer window.
                Win32Helper.ShellExecute(IntPtr.Zero, "explore", folder, null, null, ShowCommands.SW_SHOWNORMAL);
            }
            catch (Exception exception)
            {
                logger.Error($"Open Url err.msg {exception.Message}");
            }
        }

        private void CommonWindowCloseHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // Only a sender that is itself a Window gets closed; any other sender is ignored.
            var window = sender as Window;
            if (window != null)
            {
                window?.Close();
            }
        }

        private void ChangeThemeHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (themeProvider == null)
            {
                themeProvider = calabashServiceProvider.GetService<IThemeProvider>();
            }

            // If no provider is available, the command does nothing; the field stays null, so the
            // next invocation asks again.
            if (themeProvider == null)
            {
                return;
            }

            var currentTheme = themeProvider.Theme.Name;
            // Picks the first theme whose name differs from the current one. With two themes this
            // toggles: current "Dark" with themes [Light, Dark] switches to Light. An empty list,
            // or one holding only the current name, changes nothing.
            var theme = themeProvider.Themes.FirstOrDefault(item => item.Name != currentTheme);
            if (theme != null)
            {
                themeProvider.Change(theme.Name);
            }
        }

        private void OpenLogWindowHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // Without a parameter the command does nothing, because the parameter becomes the
            // window's data context.
            if (e.Parameter != null)
            {
                // A closed window has no presentation source, so it is replaced. An open one is
                // restored from minimized and shown, keeping its old data context rather than the
                // new parameter.
                if (logWindow != null && PresentationSource.FromVisual(logWindow) != null)
                {
                    logWindow.WindowState = WindowState.Normal;
                    logWindow.Show();
                    return;
                }

                logWindow = UIHelper.CreateWindow(module, "log-window.xaml");
                logWindow.DataContext = e.Parameter;
                logWindow.Owner = Application.Current.MainWindow;
                logWindow.Show();
            }
        }

        private void LogoutHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // When no user is logged in, logout is a no-op.
            if (!userService.IsLogin)
            {
                return;
            }

            // For this provider type only an informational message is shown, and no logout is
            // requested.
            if (userService.UserServiceProvider is IObsUserService)
            {
                messageBoxHelper.Show(sender as Window, GlobalStaticResources.LogoutFromObsPlus, "温馨提示");
                return;
            }

            var result = messageBoxHelper.Show(sender as Window, GlobalStaticResources.EnsureLogout, "温馨提示",
                MessageBoxButton.YesNo);
            // Logout is requested only on an explicit Yes.
            if (result == MessageBoxResult.Yes)
            {
                userService.RequestLogout();
            }
        }

        private void LoginHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // This provider type gets a modal login window owned by the main window. Every other
            // provider is asked to handle login through RequestLogin.
            if (userService.UserServiceProvider is IShopUserService)
            {
                var loginWindow = UIHelper.CreateWindow(module, "login.xaml", "plugin.window.login");
                loginWindow.Owner = Application.Current.MainWindow;
                loginWindow.ShowDialog();
                return;
            }

            userService.RequestLogin();
        }

        private ISysSettingService GetSysSettingService()
        {
            // If the provider returned null earlier, nothing is cached and the lookup is repeated
            // on each call.
            if (sysSettingService != null)
            {
                return sysSettingService;
            }

            sysSettingService = calabashServiceProvider.GetService<ISysSettingService>();
            return sysSettingService;
        }

        private void Exit(object sender, ExecutedRoutedEventArgs e)
        {
            // Three-state setting: true shuts down, null (no setting or no saved choice) shows the
            // exit dialog, and false only hides the main window.
            var exitWhenClosedMainWindow = GetSysSettingService().Setting?.ExitWhenClosedMainWindow;
            if (exitWhenClosedMainWindow == true)
            {
                Application.Current.Shutdown();
                return;
            }

            if (!exitWhenClosedMainWindow.HasValue)
            {
                try
                {
                    var exitWindow = UIHelper.CreateWindow(module, "exit.xaml", "plugin.window.ExitWindow");
                    exitWindow.Owner = Application.Current.MainWindow;
                    exitWindow.ShowDialog();
                }
                catch (Exception exception)
                {
                    logger.Error($"show exit window err. {exception.Message}");
                }
            }
            else
            {
                // False: the main window is hidden and the application keeps running.
                Application.Current.MainWindow.Hide();
            }
        }

        private void OpenUrl(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Only string parameters are opened; any other parameter is ignored.
                var url = e.Parameter as string;
                if (url != null)
                {
                    // The "open" verb launches the URL with its default handler.
                    Win32Helper.ShellExecute(IntPtr.Zero, "open", url, null, null, ShowCommands.SW_SHOWNORMAL);
                }
            }
            catch (Exception exception)
            {
                logger.Error($"Open Url err.msg {exception.Message}");
            }
        }

        public void Dispose()
        {
        }
    }
}
