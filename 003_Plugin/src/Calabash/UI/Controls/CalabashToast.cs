/*
 * Show builds the text, the border and the window from the options, shows the window without
 * activating it, then starts a dispatcher timer. Place positions the window only after it has
 * loaded, since its ActualWidth and ActualHeight are known only then. Closing by the timer or by a
 * click goes through the same Closed handler, which stops the timer and raises the options'
 * Closed. Creating a Window needs an STA thread, so Show runs on a UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Calabash.UI.Common;

namespace Calabash.UI.Controls
{
    /// <summary>
    /// A short message in a borderless window over the owner (or the screen's work area), placed
    /// by the options' Location and offsets, closed after Time milliseconds, or by a click when
    /// CanManualClose is set.
    /// </summary>
    public static class CalabashToast
    {
        private const int DefaultTime = 2000;

        public static void Show(string msg, CalabashToastOptions options = null)
        {
            Show(null, msg, options);
        }

        public static void Show(Window owner, string msg, CalabashToastOptions options = null)
        {
            // A null options object is replaced by a new one; null brushes then fall back to white
            // text on black at alpha 200.
            options = options ?? new CalabashToastOptions();
            var text = new TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap, Foreground = options.Foreground ?? Brushes.White };
            // A FontSize of zero or less keeps the TextBlock's inherited size.
            if (options.FontSize > 0) text.FontSize = options.FontSize;
            if (options.FontFamily != null) text.FontFamily = options.FontFamily;
            text.FontWeight = options.FontWeight;
            text.FontStyle = options.FontStyle;
            var border = new Border
            {
                Child = text,
                Padding = new Thickness(12, 8, 12, 8),
                Background = options.Background ?? new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
                BorderBrush = options.BorderBrush,
                BorderThickness = options.BorderThickness,
                CornerRadius = options.CornerRadius,
                HorizontalAlignment = options.HorizontalContentAlignment,
                VerticalAlignment = options.VerticalContentAlignment
            };
            // Style is looked up as a resource key starting from the border; when it is missing or
            // is not a Style, the settings above stay.
            if (!string.IsNullOrEmpty(options.Style) && border.TryFindResource(options.Style) is Style style) border.Style = style;
            // Owner is set only to a visible window, since WPF refuses an owner that has never
            // been shown; without an owner, Place uses the work area.
            var toast = new Window
            {
                Content = border,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = options.TopMost,
                SizeToContent = options.Width > 0 ? SizeToContent.Manual : SizeToContent.WidthAndHeight,
                Owner = owner != null && owner.IsVisible ? owner : null
            };
            // A positive Width has switched SizeToContent to Manual above, so the given size is
            // kept; otherwise the window sizes to its text.
            if (options.Width > 0) toast.Width = options.Width;
            if (options.Height > 0) toast.Height = options.Height;

            // A Time of zero or less falls back to DefaultTime, so an unset Time shows the toast
            // for two seconds.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(options.Time > 0 ? options.Time : DefaultTime) };
            timer.Tick += (s, e) => toast.Close();
            // Placing in Loaded uses the measured ActualWidth and ActualHeight.
            toast.Loaded += (s, e) => Place(toast, toast.Owner, options);
            toast.Closed += (s, e) =>
            {
                // Stopping the timer here means a toast closed by a click gets no second Close
                // from the timer.
                timer.Stop();
                options.Closed?.Invoke(toast, EventArgs.Empty);
            };
            toast.MouseLeftButtonUp += (s, e) =>
            {
                options.Click?.Invoke(toast, EventArgs.Empty);
                // Click is raised on every left-button release; the window closes only when
                // CanManualClose is set.
                if (options.CanManualClose) toast.Close();
            };
            toast.Show();
            timer.Start();
        }

        private static void Place(Window toast, Window owner, CalabashToastOptions options)
        {
            var area = owner != null ? new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight) : SystemParameters.WorkArea;
            var margin = options.Margin;
            // Start centred in the area: for an area 800 wide at left 0 and a toast 200 wide, left
            // is (800 - 200) / 2 = 300.
            double left = area.Left + (area.Width - toast.ActualWidth) / 2, top = area.Top + (area.Height - toast.ActualHeight) / 2;
            var name = options.Location.ToString();
            // With TopRight, a top margin of 10 and a right margin of 10 in that area, top is
            // area.Top + 10 and left is 800 - 200 - 10 = 590.
            if (name.StartsWith("Top")) top = area.Top + margin.Top;
            if (name.StartsWith("Bottom")) top = area.Bottom - toast.ActualHeight - margin.Bottom;
            if (name.EndsWith("Left")) left = area.Left + margin.Left;
            if (name.EndsWith("Right")) left = area.Right - toast.ActualWidth - margin.Right;
            // The offsets are added after placement, whatever the Location.
            toast.Left = left + options.HorizontalOffset;
            toast.Top = top + options.VerticalOffset;
        }
    }
}
