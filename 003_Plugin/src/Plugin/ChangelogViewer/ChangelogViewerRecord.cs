/*
 * A record of when the changelog prompt was dismissed, an interface to save and load it, and the
 * view model shape with the two dismissal commands.
 */
using System.Threading.Tasks;

namespace Plugin.ChangelogViewer
{
    /// <summary>
    /// When the user asked not to be shown the changelog again.
    /// </summary>
    public class ChangelogViewerRecord
    {
        public ChangelogViewerRecord(string notifyDateTime)
        {
            NotifyDateTime = notifyDateTime;
        }

        /// <summary>
        /// Kept as a string and set only by the constructor, so any parsing is left to the code
        /// that reads it.
        /// </summary>
        public string NotifyDateTime { get; }
    }

    public interface IChangelogViewerRecordProvider
    {
        void SaveRecordDateTime(ChangelogViewerRecord record);
        Task<ChangelogViewerRecord> LoadSettings();
    }

    public interface IChangelogViewerService
    {
    }

    public interface IChangelogViewerViewModel
    {
        string ChangelogContent { get; set; }
        string Title { get; set; }
        System.Windows.Input.ICommand ShowMeLater { get; }
        System.Windows.Input.ICommand DoNotShowAgain { get; }
    }
}
