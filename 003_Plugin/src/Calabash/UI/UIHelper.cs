using System.Windows;
using Calabash.Common;
using Calabash.UI.Common;

namespace Calabash.UI
{
    public static class UIHelper
    {
        /// <summary>
        /// The module's view xamlName as a window.
        /// </summary>
        public static Window CreateWindow(ICalabashModule module, string xamlName)
        {
            return (Window)module.CreateUIElement(xamlName);
        }

        /// <summary>
        /// The module's view xamlName as a window, whose DataContext is the view model registered
        /// under viewModelKey; a window view model is handed its window.
        /// </summary>
        public static Window CreateWindow(ICalabashModule module, string xamlName, string viewModelKey)
        {
            var window = CreateWindow(module, xamlName);
            var factory = ((ICalabashApplication)Application.Current).ServiceProvider.GetService<IViewModelFactory>();
            var viewModel = factory.Create(viewModelKey);
            window.DataContext = viewModel;
            if (viewModel is IWindowViewModel windowViewModel) windowViewModel.OwnerWindow = window;
            return window;
        }
    }
}
