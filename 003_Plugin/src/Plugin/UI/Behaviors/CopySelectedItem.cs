/*
 * Lets a user copy the selected log entry from a list with Ctrl+C. While attached, the behavior
 * listens to the Selector's KeyDown, and when the selected item is an IAppLog it puts that item's
 * Content on the clipboard. Detaching calls Dispose, which removes the handler.
 */
using Microsoft.Xaml.Behaviors;
using Plugin.Abstract.Setting;
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Plugin.UI.Behaviors
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CopySelectedItem : Behavior<Selector>, IDisposable
    {
        /// <summary>
        /// Holds the associated Selector so that Dispose can unsubscribe even after
        /// AssociatedObject changes.
        /// </summary>
        private Selector _selector;

        protected override void OnAttached()
        {
            _selector = AssociatedObject;
            if (_selector != null)
            {
                _selector.KeyDown += _selector_KeyDown;
            }
            base.OnAttached();
        }

        private void _selector_KeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+C does not match.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.C)
            {
                // The key press is marked handled before the item check, so Ctrl+C is consumed
                // even when nothing gets copied.
                e.Handled = true;
                if (_selector.SelectedItem is IAppLog item)
                {
                    try
                    {
                        // The clipboard can be held by another process, and a null Content throws.
                        // Any such exception is dropped, and nothing is reported.
                        Clipboard.SetText(item.Content);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        protected override void OnDetaching()
        {
            Dispose();
            base.OnDetaching();
        }

        /// <summary>
        /// Removes the handler; detaching the behavior calls it too.
        /// </summary>
        public void Dispose()
        {
            if (_selector != null)
            {
                _selector.KeyDown -= _selector_KeyDown;
            }
        }
    }
}
