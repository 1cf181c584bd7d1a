using Microsoft.Extensions.Configuration;
using Plugin.Services;
using System;
using System.Collections.Generic;
using Xunit;

namespace Plugin.Tests.PluginServices
{
    public class HelpUrlTests
    {
        [Fact]
        public void HelpLinksComeFromConfiguration()
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { { "help_urls:help", "http://127.0.0.1/help" } }).Build();
            var provider = new HelpUrlConfigProvider(new Fakes(), configuration);

            Assert.True(provider.WaitReady(TimeSpan.Zero));
            Assert.True(provider.Source.TryGetValue("help", out var url));
            Assert.Equal("http://127.0.0.1/help", url);
        }
    }
}
