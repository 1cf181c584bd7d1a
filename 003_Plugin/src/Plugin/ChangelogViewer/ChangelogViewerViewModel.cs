/*
 * Backs the changelog window: it exposes the title and markdown content that
 * ChangelogViewerService fills in, plus two commands that close the window. ShowMeLater only
 * closes it, so the check at the next startup shows the changelog again. DoNotShowAgain first
 * saves the current time as the dismissal record, so afterwards only a changelog with a later
 * Update date is shown.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Plugin.ChangelogViewer
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "plugin.window.ChangelogViewer")]
    internal class ChangelogViewerViewModel : ViewModel, IWindowViewModel, IChangelogViewerViewModel
    {
        #region Private Members
        private readonly IChangelogViewerRecordProvider recordProvider;
        /// <summary>
        /// Null until OwnerWindow is set; both commands use ?. so they leave an unassigned window
        /// alone.
        /// </summary>
        private Window window;
        private string changelogContent = string.Empty;
        /// <summary>
        /// Default title. ChangelogViewerService overwrites it, using an empty string when the
        /// fetched info has no title.
        /// </summary>
        private string title = "更新日志";
        #endregion Private Members

        public ChangelogViewerViewModel(IChangelogViewerRecordProvider changelogViewerRecordProvider)
        {
            recordProvider = changelogViewerRecordProvider;
            ShowMeLater = new CalabashCommand(OnShowMeLater);
            DoNotShowAgain = new CalabashCommand(OnDoNotShowAgain);
        }

        private void OnShowMeLater(object obj)
        {
            window?.Close();
            return;
        }

        private void OnDoNotShowAgain(object obj)
        {
            UpdateChangelogViewerRecord();
            window?.Close();
        }

        private void UpdateChangelogViewerRecord()
        {
            // Local time in a fixed 24-hour format. The service's DateTime.TryParse reads it back
            // when comparing it with the changelog's Update date.
            var nolongerShowTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            recordProvider.SaveRecordDateTime(new ChangelogViewerRecord(nolongerShowTime));
        }


        #region Public Bind Properties
        [Obfuscation(Exclude = true)]
        public string ChangelogContent
        {
            get { return this.changelogContent; }
            set
            {
                this.changelogContent = value;
                TriggerPropertyChanged(nameof(ChangelogContent));
            }
        }
        [Obfuscation(Exclude = true)]
        public string Title
        {
            get { return this.title; }
            set
            {
                title = value;
                TriggerPropertyChanged(nameof(Title));
            }
        }
        [Obfuscation(Exclude = true)]
        public ICommand ShowMeLater { get; }
        [Obfuscation(Exclude = true)]
        public ICommand DoNotShowAgain { get; }
        #endregion

        public Window OwnerWindow
        {
            get
            {
                return this.window;
            }
            set
            {
                this.window = value;
            }
        }
    }
}
