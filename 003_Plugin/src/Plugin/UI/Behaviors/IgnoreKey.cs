/*
 * Swallows one chosen key on an element, Space by default. It does this in PreviewKeyDown, which
 * runs before the element and its children see the key.
 */
using Microsoft.Xaml.Behaviors;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Plugin.UI.Behaviors
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class IgnoreKey : Behavior<UIElement>
    {
        private UIElement element;

        [Obfuscation(Exclude = true)]
        public Key Key { get; set; } = Key.Space;

        protected override void OnAttached()
        {
            element = AssociatedObject;
            if (element != null)
            {
                element.PreviewKeyDown += Button_KeyDown;
            }
            base.OnAttached();
        }

        private void Button_KeyDown(object sender, KeyEventArgs e)
        {
            // The assignment also sets Handled to false for every other key. Changing Key after
            // attaching takes effect on the next key press.
            e.Handled = e.Key == Key;
        }

        protected override void OnDetaching()
        {
            if (element != null)
            {
                element.PreviewKeyDown -= Button_KeyDown;
            }

            base.OnDetaching();
        }
    }
}
