/*
 * View model for a colour picker window. It holds the chosen colour and offers OK and Cancel
 * commands that set the owning window's DialogResult and close it.
 */
using Calabash.UI.Common;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Plugin.UI.ViewModels
{
    using Calabash.Common;
    using Calabash.UI;

    [Inject(typeof(IViewModel), "plugin.window.ColorDialog")]
    public class ColorDialog : ViewModel, IWindowViewModel
    {
        private Window window;
        private Color selected_color;

        /// <summary>
        /// Must be set before either command runs, because both handlers use this window without
        /// checking for null.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public Window OwnerWindow
        {
            get { return window; }
            set { window = value; }
        }

        public ColorDialog()
        {
            OK = new CalabashCommand(OKHandler);
            Cancel = new CalabashCommand(CancelHandler);
        }

        [Obfuscation(Exclude = true)]
        public Color SelectedColor
        {
            get => this.selected_color;
            set
            {
                // Notification is raised only when the colour actually changes.
                if (this.selected_color != value)
                {
                    this.selected_color = value;
                    this.TriggerPropertyChanged(nameof(SelectedColor));
                }
            }
        }

        private void OKHandler(object obj)
        {
            // WPF throws when DialogResult is set on a window that was not opened with ShowDialog.
            window.DialogResult = true;
            window.Close();
        }

        private void CancelHandler(object obj)
        {
            window.DialogResult = false;
            window.Close();
        }

        [Obfuscation(Exclude = true)]
        public ICommand OK { get; set; }
        [Obfuscation(Exclude = true)]
        public ICommand Cancel { get; set; }
    }
}
