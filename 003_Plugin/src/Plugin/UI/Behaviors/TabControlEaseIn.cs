/*
 * Plays the "TabControlEasyIn" storyboard on the TabControl's selected content each time the
 * TabControl's own selection changes.
 */
using System.Reflection;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace Plugin.UI.Behaviors
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class TabControlEaseIn : Behavior<TabControl>
    {
        TabControl tabControl;

        /// <summary>
        /// 在行为附加到关联对象后调用。
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();

            tabControl = AssociatedObject;

            if (tabControl != null)
            {
                tabControl.SelectionChanged += TabControl_SelectionChanged;
            }
        }
        /// <summary>
        /// 在行为从关联对象分离之前调用。
        /// </summary>
        protected override void OnDetaching()
        {
            // The handler is removed through the stored tabControl field and not through
            // AssociatedObject.
            base.OnDetaching();
            if (tabControl != null)
            {
                tabControl.SelectionChanged -= TabControl_SelectionChanged;
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles, so without the OriginalSource check a ListBox or ComboBox
            // inside a tab would also start the animation.
            if (sender is TabControl control && e.OriginalSource is TabControl)
            {
                // TryFindResource searches from the TabControl up through its ancestors to the
                // application resources. The storyboard is then begun on the SelectedContent
                // element.
                System.Windows.Media.Animation.Storyboard storyboard = tabControl.TryFindResource("TabControlEasyIn") as System.Windows.Media.Animation.Storyboard;
                storyboard.Begin(control.SelectedContent as System.Windows.FrameworkElement);
            }
        }
    }
}
