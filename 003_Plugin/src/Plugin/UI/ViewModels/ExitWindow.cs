/*
 * View model for the dialog shown when the main window is closed. The user picks between action 0
 * (exit the application) and action 1 (minimise to the tray), which is the default. The choice can
 * be saved as the lasting preference, and it is carried out when OK is pressed.
 */
using Calabash.UI.Common;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Plugin.UI.ViewModels
{
    using Calabash.Common;
    using Calabash.UI;
    using Plugin.Abstract.Services;

    [Inject(typeof(IViewModel), "plugin.window.ExitWindow")]
    internal class ExitWindow : ViewModel, IWindowViewModel
    {
        private readonly ILogger logger;
        private readonly ICalabashApplication application;
        private readonly ISysSettingService sysSettingService;
        private readonly Dictionary<int, string> actions = new Dictionary<int, string>
        {
            {0,"退出应用" },
            {1,"最小化到托盘" }
        };
        private Window window;

        public ExitWindow(ILoggerProvider loggerProvider, ICalabashApplication application, ISysSettingService sysSettingService)
        {
            this.logger = loggerProvider.GetLogger(this.GetType().Name);
            this.application = application;
            this.sysSettingService = sysSettingService;
            this.Action = 1;
            OK = new CalabashCommand(OKHandler);
            Cancel = new CalabashCommand(CancelHandler);
        }

        /// <summary>
        /// Saves the preference only when Remember is ticked, and stores true for exit and false
        /// for hide. The dialog is closed before the application shuts down or the main window is
        /// hidden.
        /// </summary>
        private void OKHandler(object obj)
        {
            // Any Action other than 0 is treated as hiding the main window.
            var shuldExit = this.Action == 0;
            if (this.Remember)
            {
                this.sysSettingService.SetExitWhenClosedMainWindow(shuldExit);
            }
            this.window.Close();
            if (shuldExit)
            {
                this.application.Shutdown(0);
            }
            else
            {
                Application.Current.MainWindow.Hide();
            }
        }

        private void CancelHandler(object obj)
        {
            this.window.Close();
        }

        [Obfuscation(Exclude = true)]
        public bool Remember { get; set; }

        [Obfuscation(Exclude = true)]
        public ICommand OK { get; }

        [Obfuscation(Exclude = true)]
        public ICommand Cancel { get; }

        [Obfuscation(Exclude = true)]
        public IReadOnlyDictionary<int, string> Actions => this.actions;

        [Obfuscation(Exclude = true)]
        public int Action { get; set; }

        /// <summary>
        /// Write-only, and it must be set before OK or Cancel runs, because both handlers use the
        /// window without checking for null.
        /// </summary>
        public Window OwnerWindow
        {
            set { window = value; }
        }
    }
}
