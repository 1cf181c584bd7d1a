using Calabash.Common;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Services
{
    /// <summary>
    /// Holds a source that Query loads in the background; WaitReady blocks until a load has ended.
    /// </summary>
    public abstract class SourceReadyService<T>
    {
        protected readonly ILogger logger;
        protected T sources;
        protected ManualResetEvent readyEvent = new ManualResetEvent(false);

        public event Action SourceChanged;

        public SourceReadyService(ILogger logger)
        {
            this.logger = logger;
        }

        public T Source => sources;

        public bool IsReady => readyEvent.WaitOne(0);

        public bool WaitReady(TimeSpan? timeout = null)
        {
            return timeout == null ? readyEvent.WaitOne() : readyEvent.WaitOne(timeout.Value);
        }

        /// <summary>
        /// A failed query keeps the previous source; readers are released either way.
        /// </summary>
        protected async void QuerySource()
        {
            readyEvent.Reset();
            try
            {
                sources = await Query();
            }
            catch (Exception e)
            {
                logger.Error("query source err. msg " + e.Message);
            }
            readyEvent.Set();
            TriggerSourceChanged();
        }

        protected void TriggerSourceChanged()
        {
            SourceChanged?.Invoke();
        }

        public abstract Task<T> Query();
    }
}
