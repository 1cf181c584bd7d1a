/*
 * Puts the running program's icon in the Windows notification area with a Show and an Exit menu
 * item, as an element that XAML can create, bind and set up. Show or a double-click runs
 * ShowCommand, and Exit runs ExitCommand.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace bgm.UI.VIEW
{
    /// <summary>
    /// The tray icon of notifyIcon.xaml: a Windows Forms NotifyIcon whose menu runs the bound
    /// commands. It is never put in a visual tree; App disposes it on exit.
    /// </summary>
    public class TrayIcon : FrameworkElement, IDisposable
    {
        /// <summary>
        /// These are dependency properties so the commands can be bound. The handlers read them at
        /// click time, so a binding set after construction still applies, and a null command does
        /// nothing.
        /// </summary>
        public static readonly DependencyProperty ShowCommandProperty = DependencyProperty.Register(nameof(ShowCommand), typeof(ICommand), typeof(TrayIcon));
        public static readonly DependencyProperty ExitCommandProperty = DependencyProperty.Register(nameof(ExitCommand), typeof(ICommand), typeof(TrayIcon));

        private readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon();
        private readonly Forms.ToolStripItem showItem;
        private readonly Forms.ToolStripItem exitItem;

        public TrayIcon()
        {
            // Uses the executable's own icon, falling back to the generic application icon when
            // none is extracted.
            notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath) ?? System.Drawing.SystemIcons.Application;
            notifyIcon.ContextMenuStrip = new Forms.ContextMenuStrip();
            showItem = notifyIcon.ContextMenuStrip.Items.Add("", null, (s, e) => ShowCommand?.Execute(null));
            exitItem = notifyIcon.ContextMenuStrip.Items.Add("", null, (s, e) => ExitCommand?.Execute(null));
            notifyIcon.DoubleClick += (s, e) => ShowCommand?.Execute(null);
            notifyIcon.Visible = true;
        }

        public ICommand ShowCommand
        {
            get { return (ICommand)GetValue(ShowCommandProperty); }
            set { SetValue(ShowCommandProperty, value); }
        }

        public ICommand ExitCommand
        {
            get { return (ICommand)GetValue(ExitCommandProperty); }
            set { SetValue(ExitCommandProperty, value); }
        }

        public string Text
        {
            get { return notifyIcon.Text; }
            set { notifyIcon.Text = value; }
        }

        /// <summary>
        /// Text, ShowText and ExitText write straight into the NotifyIcon and its items, so XAML
        /// can set them but not bind them.
        /// </summary>
        public string ShowText
        {
            get { return showItem.Text; }
            set { showItem.Text = value; }
        }

        public string ExitText
        {
            get { return exitItem.Text; }
            set { exitItem.Text = value; }
        }

        public void Dispose()
        {
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }
    }
}
