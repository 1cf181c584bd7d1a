/*
 * A chromeless, non-resizable dialog window that draws its own title bar and takes its buttons
 * from its control template. The constructor attaches a CustomTitleBar behavior whose title text
 * binds to Caption; its height, background, title style and close button come from resources, with
 * fallbacks when they are missing. OnApplyTemplate wires the yes, no and cancel template parts to
 * handlers that set the dialog results and close the window. Setting TimeOut to a nonzero number
 * of seconds restarts a dispatcher timer that closes the window on its first tick. Dispose
 * detaches the timer and the button handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Calabash.UI.Behaviors;
using System.Windows.Threading;
using Calabash.Util.Win32;
using Microsoft.Xaml.Behaviors;
using System.Windows.Interop;
using System.Windows.Media;

namespace Calabash.UI.Controls
{
    /// <summary>
    /// All three buttons are optional. Any part the template does not supply is skipped when wiring
    /// and unwiring handlers.
    /// </summary>
    [TemplatePart(Name = PART_CancelButton, Type = typeof(Button))]
    [TemplatePart(Name = PART_YesButton, Type = typeof(Button))]
    [TemplatePart(Name = PART_NoButton, Type = typeof(Button))]
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class CalabashMessageBox : Window
    {
        /// <summary>
        /// These strings must match the x:Name values of the buttons in the control template.
        /// </summary>
        private const string PART_CancelButton = "PART_CancelButton";
        private const string PART_YesButton = "PART_YesButton";
        private const string PART_NoButton = "PART_NoButton";

        [System.Reflection.Obfuscation(Exclude = true)]
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register("Caption", typeof(string), typeof(CalabashMessageBox), new PropertyMetadata(""));
        [System.Reflection.Obfuscation(Exclude = true)]
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(CalabashMessageBox), new PropertyMetadata(""));
        [System.Reflection.Obfuscation(Exclude = true)]
        public static readonly DependencyProperty MessageBoxButtonProperty = DependencyProperty.Register("MessageBoxButton", typeof(MessageBoxButton), typeof(CalabashMessageBox), new PropertyMetadata(MessageBoxButton.OK));
        [System.Reflection.Obfuscation(Exclude = true)]
        public static readonly DependencyProperty MessageBoxImageProperty = DependencyProperty.Register("MessageBoxImage", typeof(MessageBoxImage), typeof(CalabashMessageBox), new PropertyMetadata(MessageBoxImage.None));
        [System.Reflection.Obfuscation(Exclude = true)]
        public static readonly DependencyProperty MessageBoxOptionsProperty = DependencyProperty.Register("MessageBoxOptions", typeof(MessageBoxOptions), typeof(CalabashMessageBox), new PropertyMetadata(MessageBoxOptions.None));
        /// <summary>
        /// TimeOut is the only property with a change callback. Its default of 0 means the window
        /// never closes by itself.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        public static readonly DependencyProperty TimeOutProperty = DependencyProperty.Register("TimeOut", typeof(int), typeof(CalabashMessageBox), new PropertyMetadata(0, OnMessageBoxPropertyChanged));

        /// <summary>
        /// Reacts only to TimeOut. For example, setting 5 stops the timer, sets the interval to 5
        /// seconds and starts it again, while setting 0 stops the timer and leaves it stopped. The
        /// countdown begins when the property is set, not when the window is shown.
        /// </summary>
        private static void OnMessageBoxPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var messageBox = d as CalabashMessageBox;
            if (messageBox == null) return;

            if (e.Property.Name.Equals(TimeOutProperty.Name))
            {
                var val = e.NewValue;
                int timeOut;
                if (val is int)
                {
                    timeOut = (int)val;
                    if (messageBox.timer != null)
                    {
                        messageBox.timer.Stop();
                        if (timeOut != 0)
                        {
                            messageBox.timer.Interval = TimeSpan.FromSeconds(timeOut);
                            messageBox.timer.Start();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set by OnApplyTemplate. Each stays null when the template lacks that part.
        /// </summary>
        private Button yesButton;
        private Button noButton;
        private Button cancelButton;

        /// <summary>
        /// 0：no， 1：yes
        /// </summary>
        public int DialogResult2
        {
            get;
            private set;
        } = -1;

        static CalabashMessageBox()
        {
            // Makes the theme style keyed by this type supply the window's template.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CalabashMessageBox), new FrameworkPropertyMetadata(typeof(CalabashMessageBox)));
        }
        public Dock Layout { get; set; }

        private DispatcherTimer timer;
        public CalabashMessageBox()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The timer is created here but runs only once a nonzero TimeOut is set.
            timer = new DispatcherTimer();
            timer.Tick += OnTick;
            this.BeginInit();
            Content = new Grid();
            CreateBehavior();
            this.EndInit();
            // On load, the owner window, if there is one, is brought to the foreground. Without an
            // owner nothing happens.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (Owner != null)
            {
                var windowHandle = new WindowInteropHelper(Owner).Handle;
                Win32Helper.SetForegroundWindow(windowHandle);
            }
        }

        public override void OnApplyTemplate()
        {
            yesButton = GetTemplateChild(PART_YesButton) as Button;
            noButton = GetTemplateChild(PART_NoButton) as Button;
            cancelButton = GetTemplateChild(PART_CancelButton) as Button;
            if (yesButton != null)
            {
                // Removing the handler before adding it keeps a re-applied template from
                // subscribing the same button twice.
                yesButton.Click -= OnYesClick;
                yesButton.Click += OnYesClick;
            }
            if (noButton != null)
            {
                noButton.Click -= OnNoClick;
                noButton.Click += OnNoClick;
            }
            if (cancelButton != null)
            {
                cancelButton.Click -= OnCanelClick;
                cancelButton.Click += OnCanelClick;
            }
            base.OnApplyTemplate();
        }

        private void CreateBehavior()
        {
            var titleBarHeight = GetTitleBarHeight();
            // A resource of another type, or no resource at all, falls back to an opaque solid
            // brush built from the ARGB values shown.
            var barBackground = TryFindResource("MessageBoxTitleBarBackground") as Brush ?? new SolidColorBrush(Color.FromArgb(255, 41, 41, 43));

            var messageSp = new StackPanel() { VerticalAlignment = VerticalAlignment.Center };

            var titleBlock = TryFindResource("CalabashMessageBoxTitleBlock") as Style;
            // Without the title style resource, a plain TextBlock is used.
            var title = titleBlock == null ? new TextBlock() : new TextBlock() { Style = titleBlock };
            // Binds the title text to Caption on the enclosing message box, so later changes to
            // Caption update the title bar.
            title.SetBinding(TextBlock.TextProperty, CreateBinding("Caption"));
            messageSp.Children.Add(title);

            var behavior = new CustomTitleBar
            {
                TitleBarHeigth = (uint)titleBarHeight,
                BarBackground = barBackground
            };
            behavior.Title = messageSp;
            // The close button comes from GetControlButton with the tag "close", so with the
            // button style present the style decides how it looks.
            behavior.CloseButton = GetControlButton("close");

            Interaction.GetBehaviors(this).Add(behavior);
        }

        /// <summary>
        /// The title bar height: the int resource MessageBoxTitleBarHeight, or 38 when that
        /// resource is absent or not an int.
        /// </summary>
        private int GetTitleBarHeight()
        {
            // Only a boxed int counts: a double resource such as 38.0 fails the type test and the
            // default of 38 is kept. Any exception during lookup also leaves the default.
            int titleBarHeight = 38;
            try
            {
                var height = TryFindResource("MessageBoxTitleBarHeight");
                var titleFixedFontSize = TryFindResource("MessageBoxTitleBarFontSize");

                if (height is int)
                {
                    titleBarHeight = (int)height;
                }
            }
            catch
            {
            }

            return titleBarHeight;
        }

        private System.Windows.Data.Binding CreateBinding(string propName)
        {
            // The FindAncestor binding resolves only once the TextBlock sits in a visual tree
            // under a CalabashMessageBox, where it picks the nearest such ancestor.
            return new System.Windows.Data.Binding(propName)
            {
                RelativeSource = new System.Windows.Data.RelativeSource
                {
                    Mode = System.Windows.Data.RelativeSourceMode.FindAncestor,
                    AncestorType = typeof(CalabashMessageBox),
                }
            };
        }

        private Button GetControlButton(string type)
        {
            // With the style, the type string goes into Tag for the style to read. Without it, the
            // string itself becomes the visible content, for example "close".
            var style = TryFindResource("MessageBoxButtonStyle") as Style;
            if (style == null)
            {
                return new Button { Content = type };
            }
            else
            {
                return new Button { Style = style, Tag = type };
            }
        }

        #region BindingProperties
        /// <summary>
        /// 标题
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        /// <summary>
        /// 文本
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        /// <summary>
        /// 提示框types
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        public MessageBoxButton MessageBoxButton
        {
            get { return (MessageBoxButton)GetValue(MessageBoxButtonProperty); }
            set { SetValue(MessageBoxButtonProperty, value); }
        }

        /// <summary>
        /// 提示框图标
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        public MessageBoxImage MessageBoxImage
        {
            get { return (MessageBoxImage)GetValue(MessageBoxImageProperty); }
            set { SetValue(MessageBoxImageProperty, value); }
        }
        /// <summary>
        /// 提示框option
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        public MessageBoxOptions MessageBoxOptions
        {
            get { return (MessageBoxOptions)GetValue(MessageBoxOptionsProperty); }
            set { SetValue(MessageBoxOptionsProperty, value); }
        }

        [System.Reflection.Obfuscation(Exclude = true)]
        public int TimeOut
        {
            get { return (int)GetValue(TimeOutProperty); }
            set { SetValue(TimeOutProperty, value); }
        }
        #endregion

        #region Event
        private void OnCanelClick(object sender, RoutedEventArgs e)
        {
            // WPF lets DialogResult be set only on a window opened with ShowDialog; with Show this
            // assignment throws. That applies to all three click handlers.
            DialogResult = null;
            Close();
        }

        private void OnNoClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult2 = 0;
            DialogResult = false;
            Close();
        }

        private void OnYesClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult2 = 1;
            DialogResult = true;
            Close();
        }

        private void OnTick(object sender, EventArgs e)
        {
            // Stopping the timer first makes the auto-close fire once. Closing this way leaves
            // DialogResult unset and DialogResult2 at -1.
            timer?.Stop();
            Dispatcher.Invoke(() => this.Close());
        }

        /// <summary>
        /// Call this after closing to stop and detach the timer and the button handlers, so they
        /// no longer hold references to the window.
        /// </summary>
        public void Dispose()
        {
            // Calling this twice has no further effect, because removing a handler that is not
            // attached does nothing.
            if (timer != null)
            {
                timer.Stop();
                timer.Tick -= OnTick;
            }
            RemoveButtonEvent();
        }

        private void RemoveButtonEvent()
        {
            // Unwires only the parts found by the most recent OnApplyTemplate.
            if (yesButton != null)
            {
                yesButton.Click -= OnYesClick;
            }
            if (cancelButton != null)
            {
                cancelButton.Click -= OnCanelClick;
            }
            if (noButton != null)
            {
                noButton.Click -= OnNoClick;
            }
        }
        #endregion
    }
}
