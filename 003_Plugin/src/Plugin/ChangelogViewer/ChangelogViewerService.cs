/*
 * Decides at host startup whether to show a changelog window, and shows it when needed. StartAsync
 * runs InitAsync, which fetches ChangelogInfo from the configured info URL and compares its Update
 * date with the locally saved dismissal time. If the changelog is newer, InitAsync posts
 * ShowChangelogViewer to the UI dispatcher. That method builds the window and fills its view model
 * with the title and the markdown text fetched from the content URL. It then shows the window
 * after a delay. The title and content URL found during the check are kept in fields for this
 * later display step.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Plugin.Services;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Plugin.ChangelogViewer
{
    [Inject(LifetimeType.Singleton)]
    internal class ChangelogViewerService : IChangelogViewerService, IHostedService
    {
        #region Private Members

        private readonly ILogger logger;
        private readonly ICalabashModule calabashModule;
        private readonly HttpClientHelper remoteResourceProvider;
        private readonly IChangelogViewerRecordProvider recordProvider;
        /// <summary>
        /// Both URLs come from configuration keys. An empty info URL disables the whole feature,
        /// while an empty content URL may be filled from the fetched MdUrl.
        /// </summary>
        private string infoUrl;
        private string contentUrl;
        /// <summary>
        /// Written by CheckIsNeedShowChangelog and read later on the UI thread by
        /// ShowChangelogViewer.
        /// </summary>
        private string title;

        #endregion Private Members

        #region Constructors

        public ChangelogViewerService(ILoggerProvider loggerProvider, ICalabashModule calabashModule, IConfiguration configuration, HttpClientHelper clientHelper, IChangelogViewerRecordProvider recordProvider)
        {
            this.logger = loggerProvider.GetLogger(GetType().Name);
            this.calabashModule = calabashModule;
            this.remoteResourceProvider = clientHelper;
            this.recordProvider = recordProvider;
            this.infoUrl = configuration["api:changelogviewerinfo_url"];
            this.contentUrl = configuration["api:changelogviewercontent_url"];
        }

        #endregion Constructors

        #region Private Method

        private async Task InitAsync()
        {
            try
            {
                if (!await CheckIsNeedShowChangelog()) return;
                // BeginInvoke queues the display on the UI thread without waiting for it, so
                // startup continues. Errors inside ShowChangelogViewer are caught there, not by
                // the catch below.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowChangelogViewer();
                }));
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
            }
        }

        private async Task<ChangelogInfo> QueryChangelogInfo()
        {
            ChangelogInfo res = null;
            // No info URL means no request and a null result, which makes the check return false.
            if (String.IsNullOrEmpty(this.infoUrl))
                return res;
            try
            {
                res = await remoteResourceProvider.Get<ChangelogInfo>(this.infoUrl);
            }
            catch (Exception e)
            {
                logger.Error("Get Template Config err. msg " + e.Message);
            }
            return res;
        }

        private async Task<bool> CheckIsNeedShowChangelog()
        {
            ChangelogInfo info = await QueryChangelogInfo();
            if (info == null)
            {
                return false;
            }
            // A configured content URL takes priority. MdUrl from the server is used only when
            // configuration has none, and once set it stays in the field.
            if (String.IsNullOrEmpty(contentUrl) && !String.IsNullOrEmpty(info.MdUrl))
            {
                contentUrl = info.MdUrl;
            }
            // An Update value that does not parse as a date suppresses the changelog rather than
            // showing it.
            if (!DateTime.TryParse(info.Update, out var changelogDateTime))
            {
                return false;
            }
            title = info.Title;
            ChangelogViewerRecord record = await recordProvider.LoadSettings();
            // The changelog is shown when there is no saved record or its time does not parse.
            // Otherwise it is shown only if its Update date is strictly later than the saved time,
            // so an equal or earlier date is not shown.
            return record == null || !DateTime.TryParse(record.NotifyDateTime, out var notifyDataTime) || changelogDateTime > notifyDataTime;
        }

        private async void ShowChangelogViewer()
        {
            try
            {
                // The key matches the one ChangelogViewerViewModel is registered under, and the
                // next lines read that view model back from DataContext.
                Window window = UIHelper.CreateWindow(calabashModule, "changelogviewer.xaml", "plugin.window.ChangelogViewer");
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                (window.DataContext as ChangelogViewerViewModel).Title = title ?? string.Empty;
                var viewModel = window.DataContext as ChangelogViewerViewModel;
                // Content is fetched before the window appears, so a slow request delays display.
                // A failed request throws into the catch below, and the window is then never
                // shown.
                viewModel.ChangelogContent = await GetMdContent();
                viewModel = null;
                // The window appears about five seconds after the content arrives. Half a second
                // after that, Topmost is turned off through the dispatcher.
                await Task.Delay(5000);
                window.Show();
                await Task.Delay(500);
                Application.Current.Dispatcher?.Invoke(new Action(delegate
                {
                    window.Topmost = false;
                }));
                window = null;
                //重置topmost, 禁止其他抢占焦点
            }
            catch (Exception e)
            {
                this.logger.Error(e.Message);
                this.logger.Error(e.StackTrace);
            }
        }

        private async Task<string> GetMdContent()
        {
            // An empty content URL gives empty text, so the window still shows with only its
            // title. A non-success status throws from the helper.
            if (string.IsNullOrEmpty(contentUrl))
            {
                return string.Empty;
            }
            return await remoteResourceProvider.Get(contentUrl);
        }

        #endregion Private Method

        /// <summary>
        /// Awaiting InitAsync makes host startup wait for the info request and the record load, but
        /// not for the window, which is only queued.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await InitAsync();   
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
