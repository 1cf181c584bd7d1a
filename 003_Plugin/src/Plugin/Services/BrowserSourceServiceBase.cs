/*
 * Common base for browser-source services: it takes the browser setting provider from the factory,
 * forwards its SourceListChanged to the overridable OnSourceListChanged and offers a readiness
 * signal that subclasses set. CreateSource, SetSource and SetVisible do nothing until the service
 * is ready and the provider reports available, while SetSize bypasses that gate and goes through
 * BroswerSizeHelper.
 */
using Calabash.Common;
using Calabash.Common.Billboards;
using Plugin.Abstract;
using Plugin.Abstract.Services;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Plugin.Services
{
    /// <summary>
    /// 浏览器service基类,主要包含：
    /// 1、就绪路
    /// </summary>
    public abstract class BrowserSourceServiceBase : IBrowserSourceService
    {
        protected readonly ILogger logger;
        protected readonly IBrowserSourceSettingProvider browserSourceSettingProvider;
        protected BroswerSizeHelper broswerSizeHelper;

        /// <summary>
        /// 就绪信号灯
        /// </summary>
        protected ManualResetEvent waitReady = new ManualResetEvent(false);

        public BrowserSourceServiceBase(ILoggerProvider loggerProvider, ISourceSettingFactory sourceSettingFactory)
        {
            this.logger = loggerProvider.GetLogger(this.GetType().Name);
            // The factory's Browser provider, cast with as; the subscription below needs a
            // non-null result.
            this.browserSourceSettingProvider = sourceSettingFactory.GetProvider(OBSSourceType.Browser) as IBrowserSourceSettingProvider;
            this.browserSourceSettingProvider.SourceListChanged += this.OnSourceListChanged;
            // The helper works on the same provider instance.
            this.broswerSizeHelper = new BroswerSizeHelper(this.browserSourceSettingProvider);
        }

        public IBrowserSourceSettingProvider SourceSettingProvider => this.browserSourceSettingProvider;

        /// <summary>
        /// Non-blocking check of waitReady.
        /// </summary>
        public bool IsReady => this.waitReady.WaitOne(0);

        public bool IsObsAvailable => this.browserSourceSettingProvider.IsAvailable;

        protected virtual bool CheckAvailable()
        {
            // Both conditions must hold; overrides may add more.
            return this.IsReady && this.IsObsAvailable;
        }

        public virtual void CreateSource(string sourceId)
        {
            if (!this.CheckAvailable())
            {
                return;
            }
            this.browserSourceSettingProvider.CreateSource(sourceId);
        }

        public virtual void SetSource(string sourceId, string url, int? width = null, int? height = null)
        {
            if (!this.CheckAvailable())
            {
                return;
            }
            // An empty url or id is ignored without any message.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(sourceId))
            {
                return;
            }
            // The size is applied only when both width and height are given, and before the URL.
            if (width != null && height != null)
            {
                this.browserSourceSettingProvider.SetSize(sourceId, width.Value, height.Value);
            }
            this.browserSourceSettingProvider.SetUrl(sourceId, url);
        }

        public virtual void SetSize(string sourceId, int width, int height)
        {
            // Not gated by CheckAvailable, unlike the other setters.
            this.broswerSizeHelper.SetSizeAsync(sourceId, width, height);
        }

        public virtual bool WaitReady(TimeSpan? timeSpan = null)
        {
            // Null waits without limit; a given timeout returns false if the signal is still
            // unset.
            if (timeSpan == null)
            {
                return this.waitReady.WaitOne();
            }
            return this.waitReady.WaitOne(timeSpan.Value);
        }

        protected virtual void OnSourceListChanged(object sender, IEnumerable<ISourceRegister> e)
        {
        }

        public void SetVisible(string sourceId, bool visible)
        {
            if (!this.CheckAvailable())
            {
                return;
            }
            this.browserSourceSettingProvider.SetVisible(sourceId, visible);
        }
    }
}
