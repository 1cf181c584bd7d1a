/*
 * View-model registered per dependency under the "plugin.window.LaunchDouyinApp" key as an
 * IViewModel; it implements IWindowViewModel by keeping a reference to the window that hosts it.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using Plugin.Abstract.Services;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Plugin.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "plugin.window.LaunchDouyinApp")]
    internal class ChangelogViewerViewModel : ViewModel, IWindowViewModel
    {
        private Window window;

        public ChangelogViewerViewModel()
        {
        }

        private void OnRestore(object obj)
        {   
            
        }

        private void OnDoNotShowAgain(object obj)
        {
            
        }

        [Obfuscation(Exclude = true)]
        public ICommand DoNotShowAgain { get; }

        [Obfuscation(Exclude = true)]
        public ICommand Restrore { get; }
        /// <summary>
        /// Plain read/write pass-through to the private window field, which is set by whoever opens
        /// the window.
        /// </summary>
        public Window OwnerWindow { get => window; set => window = value; }
    }
}
