using System.Windows.Input;

namespace Plugin.UI.Commands
{
    /// <summary>
    /// The app's commands, set by AppCommandRegister when the command register service starts.
    /// </summary>
    public static class AppCommands
    {
        public static RoutedUICommand Exit { get; set; }
        public static RoutedUICommand OpenUrl { get; set; }
        public static RoutedUICommand Login { get; set; }
        public static RoutedUICommand Logout { get; set; }
        public static RoutedUICommand OpenLogWindow { get; set; }
        public static RoutedUICommand ChangeTheme { get; set; }
        public static RoutedUICommand CommonWindowClose { get; set; }
        public static RoutedUICommand OpenLogDirectory { get; set; }
    }
}
