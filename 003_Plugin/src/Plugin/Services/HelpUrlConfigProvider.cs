using Calabash.Common;
using Microsoft.Extensions.Configuration;
using Plugin.Abstract;
using Plugin.Abstract.Services;
using Plugin.Common;
using System.Threading.Tasks;

namespace Plugin.Services
{
    /// <summary>
    /// The help and feedback links of the configuration section "help_urls", by key. Ready once
    /// read, also when reading failed; Source is null then.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class HelpUrlConfigProvider : SourceReadyService<IResource>, IHelpUrlConfigProvider
    {
        private readonly IConfiguration configuration;

        public HelpUrlConfigProvider(ILoggerProvider loggerProvider, IConfiguration configuration) : base(loggerProvider.GetLogger(nameof(HelpUrlConfigProvider)))
        {
            this.configuration = configuration;
            QuerySource();
        }

        public override Task<IResource> Query()
        {
            var resource = new Resource();
            foreach (var item in configuration.GetSection("help_urls").GetChildren())
            {
                resource[item.Key] = item.Value;
            }
            return Task.FromResult<IResource>(resource);
        }
    }
}
