/*
 * Reports whether debug mode is on, decided once at construction. It is on when the host
 * environment is Development, or when the command line has --debug with a value that bool.TryParse
 * reads as true. Values such as "true" or "True" enable it, while "yes" or a missing value do not.
 */
using Calabash.Common;
using Microsoft.Extensions.Hosting;
using Plugin.Abstract;
using System.Windows;
namespace Plugin.Services
{
    [Inject(LifetimeType.Singleton)]
    internal class DebugService : IDebugService
    {
        private bool isDebug;
        private readonly IHostEnvironment hostEnvironment;

        public DebugService(IAppCommandLineArgs args,IHostEnvironment hostEnvironment)
        {
            this.hostEnvironment = hostEnvironment;
            this.isDebug = GetDebug(args);
        }

        private bool GetDebug(IAppCommandLineArgs args)
        {
            var isargsDetect = args.TryGetValue("--debug", out var val) && bool.TryParse(val, out var isDebug) && isDebug;
            return hostEnvironment.IsDevelopment() || isargsDetect;
        }

        public bool IsDebugEnabled
        {
            get => this.isDebug;
        }
    }
}
