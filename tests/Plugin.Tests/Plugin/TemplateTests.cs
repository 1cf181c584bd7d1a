/*
 * Tests TemplateService with one DefaultTemplatesProvider that downloads a template catalogue from
 * the URL under api:template_url. The first test finds templates by the id in a setting and checks
 * that the catalogue's source ids reach TemplateSourceConfigureProvider. The second test checks
 * that the service still becomes ready when the download fails, with no catalogue.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Plugin.Abstract.Services;
using Plugin.Abstract.Setting;
using Plugin.Services;
using Plugin.Services.Template;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace Plugin.Tests.PluginServices
{
    public class TemplateTests
    {
        /// <summary>
        /// Builds a configuration holding a single in-memory key.
        /// </summary>
        private static IConfiguration Configuration(string key, string value) =>
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { { key, value } }).Build();

        [Fact]
        public async Task TemplateServiceFindsTheTemplateOfASetting()
        {
            // The catalogue has source src, a max size of 1000 by 800, templates t1 and t2, and
            // one category listing both.
            await using var server = new Loopback(app => app.MapGet("/templates", () => Results.Text("""
                {"SourceId":"src","MaxSize":{"Width":1000,"Height":800},"MinSize":{"Width":10,"Height":10},
                 "List":[{"Id":"t1","Name":"One","Online":true,"Size":{"Width":300,"Height":200},"Opacity":1,"TemplateType":"a"},
                         {"Id":"t2","Name":"Two","Online":true,"Size":{"Width":400,"Height":100},"Opacity":0.5,"TemplateType":"b"}],
                 "Categories":[{"Id":"c","Name":"All","List":["t1","t2"]}]}
                """)));
            var fakes = new Fakes();
            var provider = new DefaultTemplatesProvider(fakes, new HttpClientHelper(fakes, fakes), Configuration("api:template_url", server.Url + "/templates"));
            var sourceConfigure = new TemplateSourceConfigureProvider();
            var service = new TemplateService(fakes, new[] { provider }, sourceConfigure);

            Assert.True(service.WaitReady(TimeSpan.FromSeconds(10)));
            // Looking up t2 returns the whole catalogue configuration and sets template to t2,
            // with its name, default width and type.
            var config = service.GetTemplateConfiguation(new DefaultTemplateSetting("t2", null, 0), out var template);
            Assert.Equal("src", config.SourceId);
            Assert.Equal(("Two", 400, "b"), (template.Name, template.DefaultSize.Width, template.Type));
            Assert.Equal(1000, config.MaxSize.Width);
            Assert.Equal(new[] { "t1", "t2" }, Assert.Single(config.Categories).TemplateList);
            // An id not in the catalogue gives a null configuration, while a null id gives the
            // same configuration object with a null template. So the two cases are kept apart.
            Assert.Null(service.GetTemplateConfiguation(new DefaultTemplateSetting("none", null, 0), out template));
            Assert.Same(config, service.GetTemplateConfiguation(new DefaultTemplateSetting(null, null, 0), out template));
            Assert.Null(template);
            // The source configure provider passed to the service is expected to become ready with
            // the catalogue's single source id.
            Assert.True(sourceConfigure.WaitReady(TimeSpan.FromSeconds(10)));
            Assert.Equal(new[] { "src" }, sourceConfigure.GetSourceIds());
        }

        [Fact]
        public void TemplateServiceIsReadyWithoutCatalogueWhenTheDownloadFails()
        {
            var fakes = new Fakes();
            // Nothing is expected to listen on port 1 of the loopback address, so the download
            // fails.
            var provider = new DefaultTemplatesProvider(fakes, new HttpClientHelper(fakes, fakes), Configuration("api:template_url", "http://127.0.0.1:1/templates"));
            var service = new TemplateService(fakes, new[] { provider }, new TemplateSourceConfigureProvider());

            Assert.True(service.WaitReady(TimeSpan.FromSeconds(10)));
            Assert.Null(provider.Configuation);
            Assert.Null(service.GetTemplateConfiguation(new DefaultTemplateSetting(null, null, 0), out _));
        }
    }
}
