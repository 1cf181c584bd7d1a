using bgm.Abstract;
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using System.Windows;

namespace bgm.UI
{
    /// <summary>
    /// Shows messagebox.xaml with the bgm.messagebox view model as a dialog. Call it on the UI
    /// thread.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class MessageHelper : IMessageHelper
    {
        readonly ICalabashModule module;
        readonly IViewModelFactory viewModelFactory;

        public MessageHelper(ICalabashModule module, IViewModelFactory viewModelFactory)
        {
            this.module = module;
            this.viewModelFactory = viewModelFactory;
        }

        public MessageBoxResult ShowQuestion(Window owner, string content, string title)
        {
            return Show(owner, content, title, 1) == true ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }

        public void ShowMessage(Window owner, string content, string title)
        {
            Show(owner, content, title, 0);
        }

        private bool? Show(Window owner, string content, string title, int mode)
        {
            var window = UIHelper.CreateWindow(module, "messagebox.xaml");
            // The view model is filled before it becomes the DataContext, since its properties
            // don't notify.
            var messageBox = (IMessageBox)viewModelFactory.Create("bgm.messagebox");
            messageBox.Content = content;
            messageBox.Title = title;
            messageBox.Mode = mode;
            messageBox.OwnerWindow = window;
            window.DataContext = messageBox;
            if (owner != null)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            return window.ShowDialog();
        }
    }
}
