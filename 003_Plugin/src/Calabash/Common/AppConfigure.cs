using System;
using System.IO;
using Microsoft.Extensions.Configuration;

namespace Calabash.Common
{
    /// <summary>
    /// The host's values from configuration (appsettings.json, the "app" section). The data folder
    /// is taken under the user's application data, unless it is a full path.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class AppConfigure : IAppConfigure, IApplicationHostConfigure
    {
        public AppConfigure(IConfiguration configuration)
        {
            AppId = configuration["app:id"];
            AppTitle = configuration["app:title"];
            ApplicationMutexName = configuration["app:mutex_name"];
            ApplicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), configuration["app:data_folder"]);
            HttpPort = int.Parse(configuration["app:http_port"]);
        }

        public string AppId { get; }
        public string AppTitle { get; }
        public string ApplicationMutexName { get; }
        public string ApplicationDataPath { get; }
        public int HttpPort { get; }
    }
}
