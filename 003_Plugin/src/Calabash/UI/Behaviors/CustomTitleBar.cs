/*
 * The window's content is moved into a DockPanel under a new Grid bar once the window has loaded.
 * The bar is built a single time, so changes to the properties after that are not reflected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Xaml.Behaviors;

namespace Calabash.UI.Behaviors
{
    /// <summary>
    /// A title bar for a window without one: a band of TitleBarHeigth and BarBackground at the top,
    /// holding Title and CloseButton, that drags the window; the button closes it.
    /// </summary>
    public class CustomTitleBar : Behavior<Window>
    {
        public uint TitleBarHeigth { get; set; }
        public Brush BarBackground { get; set; }
        public UIElement Title { get; set; }
        public Button CloseButton { get; set; }

        private Grid bar;

        protected override void OnAttached()
        {
            base.OnAttached();
            // Building needs the window's content in place, so a window that is already loaded is
            // built at once, and otherwise the build waits for Loaded.
            if (AssociatedObject.IsLoaded) Build();
            else AssociatedObject.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first means the build runs only once, even if Loaded is raised again.
            AssociatedObject.Loaded -= OnLoaded;
            Build();
        }

        private void Build()
        {
            var window = AssociatedObject;
            var content = window.Content as UIElement;
            // The content is detached before it goes into the DockPanel, because a WPF element
            // cannot have two logical parents.
            window.Content = null;

            // Column 0 takes the remaining width for Title; column 1 sizes to CloseButton.
            bar = new Grid { Height = TitleBarHeigth, Background = BarBackground };
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (Title != null) bar.Children.Add(Title);
            if (CloseButton != null)
            {
                Grid.SetColumn(CloseButton, 1);
                bar.Children.Add(CloseButton);
                CloseButton.Click += OnCloseClick;
            }
            bar.MouseLeftButtonDown += OnBarMouseDown;

            var root = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            // Added last, the content fills the space under the bar, since a DockPanel's last
            // child fills by default.
            if (content != null) root.Children.Add(content);
            window.Content = root;
        }

        private void OnBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed) AssociatedObject.DragMove();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            AssociatedObject.Close();
        }

        protected override void OnDetaching()
        {
            if (CloseButton != null) CloseButton.Click -= OnCloseClick;
            if (bar != null) bar.MouseLeftButtonDown -= OnBarMouseDown;
            // Removing the Loaded handler also covers a behavior detached before its window ever
            // loaded.
            AssociatedObject.Loaded -= OnLoaded;
            base.OnDetaching();
        }
    }
}
