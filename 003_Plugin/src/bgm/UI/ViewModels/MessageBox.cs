/*
 * Backs a dialog window whose Content, Title and Mode are plain settable properties. OK and Cancel
 * set the window's DialogResult to true or false, which in WPF ends a modal ShowDialog call with
 * that result; setting it throws if the window was not opened with ShowDialog. Close just closes
 * the window and leaves DialogResult unset. Every command checks for a missing window, so these
 * handlers do not fail when OwnerWindow was never assigned.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using bgm.Abstract;
using bgm.UI.VIEW;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace bgm.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(Calabash.UI.Common.IViewModel), "bgm.messagebox", null)]
    public class MessageBox : Calabash.UI.ViewModel, IMessageBox
    {
        private Window window;

        public MessageBox()
        {
            this.TitleBarDrag = new CalabashCommand(OnTitleBarDrag);
            this.CloseClick = new CalabashCommand(OnCloseClick);
            this.OKClick = new CalabashCommand(OnOKClick);
            this.CancelClick = new CalabashCommand(OnCancelClick);
        }

        private void OnTitleBarDrag(object obj)
        {
            try
            {
                // DragMove throws when the left mouse button is not down, and that exception is
                // swallowed here.
                window?.DragMove();
            }
            catch { }
        }
        private void OnCloseClick(object obj)
        {
            this.window?.Close();
        }
        private void OnOKClick(object obj)
        {
            if(window != null)
                window.DialogResult = true;
        }
        private void OnCancelClick(object obj)
        {
            if (window != null)
                window.DialogResult = false;
        }

        public Window OwnerWindow
        {
            set
            {
                window = value;
            }
        }

        [Obfuscation(Exclude = true)]
        public ICommand TitleBarDrag { get; }

        [Obfuscation(Exclude = true)]
        public ICommand CloseClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand OKClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand CancelClick { get; }

        [Obfuscation(Exclude = true)]
        public string Content { get; set; }

        [Obfuscation(Exclude = true)]
        public string Title { get; set; }

        /// <summary>
        /// Mode is only stored; nothing in this class reads it.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public int Mode { get; set; }
    }
}
