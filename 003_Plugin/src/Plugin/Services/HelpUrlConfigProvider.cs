using Calabash.Common;
using Microsoft.Extensions.Configuration;
using Plugin.Abstract;
using Plugin.Abstract.Services;
using Plugin.Common;
using System;
using System.Threading;

namespace Plugin.Services
{
    /// <summary>
    /// The help and feedback links of the configuration section "help_urls", by key. Ready once
    /// read, also when reading failed; Source is null then.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class HelpUrlConfigProvider : IHelpUrlConfigProvider
    {
        private readonly ManualResetEvent readyEvent = new ManualResetEvent(false);

        public HelpUrlConfigProvider(ILoggerProvider loggerProvider, IConfiguration configuration)
        {
            try
            {
                var resource = new Resource();
                foreach (var item in configuration.GetSection("help_urls").GetChildren())
                {
                    resource[item.Key] = item.Value;
                }
                Source = resource;
            }
            catch (Exception e)
            {
                loggerProvider.GetLogger(nameof(HelpUrlConfigProvider)).Error("load help urls err. msg " + e.Message);
            }
            readyEvent.Set();
        }

        public IResource Source { get; }

        public bool WaitReady(TimeSpan? timeout = null)
        {
            return timeout == null ? readyEvent.WaitOne() : readyEvent.WaitOne(timeout.Value);
        }
    }
}
