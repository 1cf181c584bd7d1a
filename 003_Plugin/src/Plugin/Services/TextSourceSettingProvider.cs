/*
 * Sends text updates for named sources as JSON POST requests to a local HTTP endpoint whose port
 * comes from IObsTextSourcePortService. TextSourcePortListener must be running before anything is
 * sent: it waits for the port service, marks the provider available, builds the URL, raises
 * ServiceAvailable and then blocks until SetText reports a connection failure. That failure clears
 * availability, wakes the listener and resets the port service, so the loop waits for a port
 * again. Creation, JSON setup and visibility are not handled here; those methods do nothing or
 * return fixed values.
 */
using Calabash.Common;
using Plugin.Abstract;
using Plugin.Abstract.Services;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Services
{
    [Inject(LifetimeType.Singleton)]
    class TextSourceSettingProvider : IObsPlusTextSourceSettingProvider
    {
        private readonly ILogger logger;
        private readonly ICalabashServiceProvider serviceProvider;

        private IObsTextSourcePortService obsTextSourcePortService;

        /// <summary>
        /// Written by the listener task and by SetText's failure path; read by Available and
        /// SetText.
        /// </summary>
        private bool serviceAvalible = false;
        /// <summary>
        /// A request that runs past ten seconds is cancelled and lands in SetText's generic catch,
        /// which does not mark the service unavailable.
        /// </summary>
        private readonly HttpClient client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// Empty until the listener sees a non-zero port.
        /// </summary>
        private string url = "";

        /// <summary>
        /// Auto-reset, so one Set from SetText releases exactly one wait in the listener.
        /// </summary>
        private System.Threading.AutoResetEvent waitCheckTextSourceEvent = new AutoResetEvent(false);

        public TextSourceSettingProvider(ILoggerProvider loggerProvider, ICalabashServiceProvider serviceProvider)
        {
            this.logger = loggerProvider.GetLogger(this.GetType().Name);
            this.serviceProvider = serviceProvider;
        }

        public bool Available => this.serviceAvalible;

        public event EventHandler ServiceAvailable;
#pragma warning disable
        public event EventHandler ServiceAvailabled;

        /// <summary>
        /// Resolves the port service once and caches it; SetText's failure path uses the instance
        /// resolved here.
        /// </summary>
        private IObsTextSourcePortService InitTextSourcePortProvider()
        {
            if (this.obsTextSourcePortService != null)
            {
                return this.obsTextSourcePortService;
            }

            this.obsTextSourcePortService = this.serviceProvider.GetService<IObsTextSourcePortService>();
            return obsTextSourcePortService;
        }

        public async Task TextSourcePortListener()
        {
            this.InitTextSourcePortProvider();
            await Task.Run(() =>
            {
                // The loop has no exit, so the returned task does not complete; exceptions are
                // swallowed and the loop carries on.
                while (true)
                {
                    try
                    {
                        this.obsTextSourcePortService.WaitOne();
                        // Port 0 counts as unavailable; the loop then sleeps three seconds and
                        // waits on the port service again.
                        this.serviceAvalible = this.obsTextSourcePortService.Port != 0;
                        if (this.serviceAvalible)
                        {
                            this.url = $"http://127.0.0.1:{this.obsTextSourcePortService.Port}/text";
                            this.ServiceAvailable?.Invoke(this, EventArgs.Empty);
                            // Parks here while the service is usable; only a failed request in
                            // SetText releases it.
                            this.waitCheckTextSourceEvent.WaitOne();
                        }
                        Thread.Sleep(3000);
                    }
                    catch { /*ignore*/ }
                }
            });
        }

        public void CreateSource(string sourceId)
        {

        }

        public void SetFromJson(string sourceId, string json)
        {

        }

        /// <summary>
        /// Because the method is async void, exceptions cannot reach the caller, so all of them are
        /// handled inside.
        /// </summary>
        public async void SetText(string sourceId, string text)
        {
            try
            {
                if (!this.serviceAvalible)
                {
                    return;
                }

                // Example body for sourceId "score": {"text":"hello","source_type":"score"}.
                var objectToSend = new Dictionary<string, object>
                        {
                            { "text", text },
                            { "source_type", sourceId }
                        };
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(objectToSend);

                using (var ms = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json)))
                using (var paramContent = new System.Net.Http.StreamContent(ms, (int)ms.Length))
                {
                    paramContent.Headers.Add("Content-Type", "application/json");

                    var task = client.PostAsync(this.url, paramContent);
                    var response = await task;

                    // The response content is read only on success, then discarded.
                    if (task.IsCompletedSuccessfully)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            await response.Content.ReadAsStringAsync();
                        }
                    }
                }
            }
            catch (HttpRequestException)
            {
                // Only this exception type resets availability and restarts the listener cycle.
                this.serviceAvalible = false;
                this.waitCheckTextSourceEvent.Set();
                this.obsTextSourcePortService.Reset();
            }
            catch (Exception err)
            {
                logger.Error("SetText err.msg " + err.Message);
            }
        }

        public bool SetVisible(string sourceId, bool visible)
        {
            // Always false, and GetVisible always reports true.
            return false;
        }

        public bool GetVisible(string sourceId)
        {
            return true;
        }
    }
}
