/*
 * Abstract setting base that is told its owning window through the write-only OwnerWindow
 * property, which forwards to the virtual SetWindow so subclasses can react to the assignment.
 */
using Plugin.Abstract.ViewModels;
using System.Windows;
using IViewModel = Calabash.UI.Common.IViewModel;
using IWindowViewModel = Calabash.UI.Common.IWindowViewModel;

namespace Plugin.UI.ViewModels
{
    public abstract class SettingWindow : AppSetting, ISettingWindow
    {
        private Window window;

        /// <summary>
        /// Overrides that need the window stored should call this base version.
        /// </summary>
        public virtual void SetWindow(Window value)
        {
            this.window = value;
        }

        public Window OwnerWindow
        {
            set { this.SetWindow(value); }
        }
    }
}
