/*
 * Reads three flags once at construction from the command line and host environment, and exposes
 * them unchanged. The first is debug mode, decided as in DebugService. The second is whether
 * --app-name equals one fixed value. The third is NeedObs, taken from --obsplus-plugin.
 */
using Calabash.Common;
using Microsoft.Extensions.Hosting;
using Plugin.Abstract;
using System.Windows;
namespace Plugin.Services
{
    [Inject(LifetimeType.Singleton)]
    internal class EnviormentArgsProvider : IEnviormentArgsProvider
    {
        private bool isDebug;
       
        private readonly IHostEnvironment hostEnvironment;
        private bool isDouyinPlugin;

        public EnviormentArgsProvider(IAppCommandLineArgs args,IHostEnvironment hostEnvironment)
        {
            this.hostEnvironment = hostEnvironment;
            this.isDebug = GetDebug(args);
            this.isDouyinPlugin = GetIsDouyinPlugin(args);
            this.NeedObs = GetNeedDependecyObs(args);
        }

        private bool GetIsDouyinPlugin(IAppCommandLineArgs args)
        {
            // Exact, case-sensitive comparison; any other value or a missing argument gives false.
            return args.TryGetValue("--app-name", out var val) && val =="douyin_plugin";
        }

        private bool GetDebug(IAppCommandLineArgs args)
        {
            var isargsDetect = args.TryGetValue("--debug", out var val) && bool.TryParse(val, out var isDebug) && isDebug;
            return hostEnvironment.IsDevelopment() || isargsDetect;
        }

        private bool GetNeedDependecyObs(IAppCommandLineArgs args)
        {
            var obsRequired = false;
            if(args.TryGetValue("--obsplus-plugin",out var val))
            {
                // A value that does not parse leaves obsRequired false, because TryParse sets its
                // out argument to false on failure.
                bool.TryParse(val, out obsRequired);
            }
            return obsRequired;
        }

        public bool IsDebugEnabled
        {
            get => this.isDebug;
        }

        public bool IsDouyinPlugin => this.isDouyinPlugin;

        public bool NeedObs { get; }
    }
}
