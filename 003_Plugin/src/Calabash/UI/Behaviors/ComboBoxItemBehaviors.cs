/*
 * Lets XAML bind an ICommand to the preview mouse-down of any UIElement, with an optional
 * parameter taken from a second attached property. Assigning the command subscribes one shared
 * static handler to the element. When a mouse button goes down, the handler reads both attached
 * values from the sender and runs the command if CanExecute allows it. Setting the command back to
 * null removes the handler again.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calabash.UI.Behaviors
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
    public static class ComboBoxItemBehaviors
    {
        /// <summary>
        /// The null default means no handler is attached until a command is assigned.
        /// </summary>
        public static readonly DependencyProperty PreviewMouseDownCommandProperty =
           DependencyProperty.RegisterAttached("PreviewMouseDownCommand", typeof(ICommand), typeof(ComboBoxItemBehaviors), new PropertyMetadata(null, PreviewMouseDownCommandChanged));

        public static void SetPreviewMouseDownCommand(UIElement element, ICommand value)
        {
            element.SetValue(PreviewMouseDownCommandProperty, value);
        }
        public static ICommand GetPreviewMouseDownCommand(UIElement element)
        {
            return (ICommand)element.GetValue(PreviewMouseDownCommandProperty);
        }

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.RegisterAttached("CommandParameter", typeof(object), typeof(ComboBoxItemBehaviors), new PropertyMetadata(null));

        public static void SetCommandParameter(UIElement element, object value)
        {
            element.SetValue(CommandParameterProperty, value);
        }
        public static object GetCommandParameter(UIElement element)
        {
            return element.GetValue(CommandParameterProperty);
        }

        static void PreviewMouseDownCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = d as UIElement;
            if (element != null)
            {
                // Removing first keeps exactly one subscription when the command is replaced,
                // because removing a handler that is not attached does nothing.
                element.PreviewMouseDown -= PreviewMouseDownHandler;
                if (e.NewValue != null)
                {
                    element.PreviewMouseDown += PreviewMouseDownHandler;
                }
            }
        }


        static void PreviewMouseDownHandler(object sender, MouseButtonEventArgs e)
        {
            UIElement element = sender as UIElement;

            ICommand command = GetPreviewMouseDownCommand(element);
            object commandParameter = GetCommandParameter(element);

            // The parameter is read at click time, so CommandParameter may be set before or after
            // the command. The event is not marked handled.
            if (command != null && command.CanExecute(commandParameter))
            {
                command.Execute(commandParameter);
            }
        }
    }
}
