/*
 * Shows a CalabashMessageBox while matching the WPF MessageBox.Show overloads. Each interface
 * overload forwards to the private Show, filling in an empty caption, the OK button, no image, no
 * default result and no options for whatever the caller left out. The six overloads without a
 * window pass a null owner. The mode flag chooses between a modal dialog, whose outcome is turned
 * into a MessageBoxResult, and a non-modal window that returns at once.
 */
using Calabash.UI.Controls;
using System.Windows;

namespace Plugin.UI
{
    using Calabash.Common;
    using Calabash.UI.Common;

    [Inject]
    internal class MessageBoxHelper : IMessageBoxHelper
    {
        MessageBoxResult IMessageBoxHelper.Show(string messageBoxText, bool mode)
        {
            return Show(mode, owner: null, messageBoxText, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);
        }

        MessageBoxResult IMessageBoxHelper.Show(string messageBoxText, string caption, bool mode)
        {
            return Show(mode, owner: null, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);
        }

        MessageBoxResult IMessageBoxHelper.Show(string messageBoxText, string caption, MessageBoxButton button, bool mode)
        {
            return Show(mode, owner: null, messageBoxText, caption, button, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);
        }

        MessageBoxResult IMessageBoxHelper.Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, bool mode)
        {
            return Show(mode, owner: null, messageBoxText, caption, button, icon, MessageBoxResult.None, MessageBoxOptions.None);
        }

        MessageBoxResult IMessageBoxHelper.Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, bool mode)
        {
            return Show(mode, owner: null, messageBoxText, caption, button, icon, defaultResult, MessageBoxOptions.None);
        }

        MessageBoxResult IMessageBoxHelper.Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options, bool mode)
        {
            return Show(mode, owner: null, messageBoxText, caption, button, icon, defaultResult, options);
        }

        MessageBoxResult IMessageBoxHelper.Show(Window owner, string messageBoxText, bool mode)
        {
            return Show(mode, owner, messageBoxText, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);
        }

        MessageBoxResult IMessageBoxHelper.Show(Window owner, string messageBoxText, string caption, bool mode)
        {
            return Show(mode, owner, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);
        }

        MessageBoxResult IMessageBoxHelper.Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, bool mode)
        {
            return Show(mode, owner, messageBoxText, caption, button, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);
        }

        MessageBoxResult IMessageBoxHelper.Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, bool mode)
        {
            return Show(mode, owner, messageBoxText, caption, button, icon, MessageBoxResult.None, MessageBoxOptions.None);
        }

        MessageBoxResult IMessageBoxHelper.Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, bool mode)
        {
            return Show(mode, owner, messageBoxText, caption, button, icon, defaultResult, MessageBoxOptions.None);
        }

        MessageBoxResult IMessageBoxHelper.Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options, bool mode)
        {
            return Show(mode, owner, messageBoxText, caption, button, icon, defaultResult, options);
        }

        /// <summary>
        /// Builds the box, then either blocks on ShowDialog (mode true) or calls Show and returns
        /// immediately (mode false). In the modal path every switch branch assigns result, so
        /// defaultResult reaches the caller only in the non-modal path. defaultResult is also never
        /// passed to the box itself.
        /// </summary>
        private MessageBoxResult Show(bool mode, Window owner, string messageBoxText, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None, MessageBoxOptions options = MessageBoxOptions.None)
        {
            var messageBox = new CalabashMessageBox { Caption = caption, Message = messageBoxText, MessageBoxButton = button, MessageBoxImage = image, MessageBoxOptions = options };
            messageBox.Owner = owner;
            MessageBoxResult result = defaultResult;
            if (mode)
            {
                // ShowDialog returns a nullable bool. The switch below reads its value together
                // with the box's DialogResult2, and the mapping depends on which buttons were
                // offered.
                var dialogResult = messageBox.ShowDialog();
                var dialogResult2 = messageBox.DialogResult2;
                switch (button)
                {
                    case MessageBoxButton.OKCancel:
                        // OKCancel: true gives OK, false gives Cancel, and null gives None. A
                        // dialog closed without a result is therefore not reported as Cancel here.
                        result = dialogResult == true ? MessageBoxResult.OK : dialogResult == false ? MessageBoxResult.Cancel : MessageBoxResult.None;
                        break;
                    case MessageBoxButton.YesNo:
                        // YesNo has no third outcome, so both false and null map to No.
                        result = dialogResult == true ? MessageBoxResult.Yes : MessageBoxResult.No;
                        break;
                    case MessageBoxButton.YesNoCancel:
                        // YesNoCancel: true gives Yes. False gives No only when DialogResult2 is
                        // not -1. False with DialogResult2 equal to -1, or a null result, gives
                        // Cancel.
                        result = dialogResult == true ? MessageBoxResult.Yes : (dialogResult2 != -1 && dialogResult == false) ? MessageBoxResult.No : MessageBoxResult.Cancel;
                        break;
                    default:
                        // Covers OK and any other button set: true gives OK, and anything else
                        // gives None.
                        result = dialogResult == true ? MessageBoxResult.OK : MessageBoxResult.None;
                        break;
                }
            }
            else
            {
                // Non-modal: the box stays open after this returns, and result still holds
                // defaultResult.
                messageBox.Show();
            }

            return result;
        }
    }
}
