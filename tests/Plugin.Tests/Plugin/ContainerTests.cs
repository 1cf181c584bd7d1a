/*
 * Builds the real program host with a fresh temporary data folder and a help URL given on the
 * command line. It checks that the container resolves the help URL map, a default template setting
 * service that becomes ready with no template id, and a template service that becomes ready.
 */
using Calabash.App.Common;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Abstract.Services;
using Plugin.Abstract.Services.Template;
using System;
using System.IO;
using Xunit;

namespace Plugin.Tests.PluginServices
{
    public class ContainerTests
    {
        [Fact]
        public void ProgramCreatesThePluginServices()
        {
            // A new folder named by a GUID keeps data saved by other runs out of this one.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "plugin-" + Guid.NewGuid().ToString("N"))).FullName;
            using var host = Program.BuildHost(new[] { "--app:data_folder=" + dir, "--help_urls:help=http://127.0.0.1/help" });
            var services = host.Services;

            Assert.Equal("http://127.0.0.1/help", services.GetRequiredService<IHelpUrlConfigProvider>().Source["help"]);
            var templateSetting = services.GetRequiredService<IDefaultTemplateSettingService>();
            Assert.True(templateSetting.WaitReady(TimeSpan.FromSeconds(10)));
            Assert.Null(templateSetting.GetTemplateSetting().TemplateId);
            Assert.True(services.GetRequiredService<ITemplateService>().WaitReady(TimeSpan.FromSeconds(10)));
        }
    }
}
