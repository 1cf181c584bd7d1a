/*
 * Contracts for user notices: message boxes that mirror MessageBox.Show with an extra mode flag,
 * toasts with options, the places a toast may appear, and a delegate for raw window input taking a
 * window handle, two message parameters and a handled flag.
 */
using System;
using System.Windows;

namespace Calabash.UI.Common
{
    /// <summary>
    /// The MessageBox.Show overloads; mode true shows the box as a dialog.
    /// </summary>
    public interface IMessageBoxHelper
    {
        /// <summary>
        /// The overloads without an owner follow MessageBox.Show's parameter lists with mode
        /// appended; because mode defaults to true, a call that leaves it out gets the dialog form.
        /// </summary>
        MessageBoxResult Show(string messageBoxText, bool mode = true);
        MessageBoxResult Show(string messageBoxText, string caption, bool mode = true);
        MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, bool mode = true);
        MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, bool mode = true);
        MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, bool mode = true);
        MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options, bool mode = true);
        /// <summary>
        /// The overloads taking owner follow MessageBox.Show(Window, ...), which shows the box over
        /// that window.
        /// </summary>
        MessageBoxResult Show(Window owner, string messageBoxText, bool mode = true);
        MessageBoxResult Show(Window owner, string messageBoxText, string caption, bool mode = true);
        MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, bool mode = true);
        MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, bool mode = true);
        MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, bool mode = true);
        MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options, bool mode = true);
    }

    public interface ICalabashToastHelper
    {
        /// <summary>
        /// Two forms, with or without an owner window, matching CalabashToast.Show; options may be
        /// left null.
        /// </summary>
        void ShowToast(string msg, CalabashToastOptions options = null);
        void ShowToast(Window owner, string msg, CalabashToastOptions options = null);
    }

    public enum ToastIcons
    {
        None,
        Information,
        Warning,
        Error,
        Success
    }

    /// <summary>
    /// CalabashToast.Place reads these by name: a name starting with Top or Bottom sets the
    /// vertical edge, one ending with Left or Right sets the horizontal edge, and on any axis not
    /// named the toast stays centred, so Center is centred on both.
    /// </summary>
    public enum ToastLocation
    {
        Center,
        Top,
        Bottom,
        Left,
        Right,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }

    /// <summary>
    /// handled is passed by reference so that a handler can mark the input as dealt with.
    /// </summary>
    public delegate void InputMessageHandler(IntPtr hwnd, IntPtr wParam, IntPtr lParam, ref bool handled);
}
