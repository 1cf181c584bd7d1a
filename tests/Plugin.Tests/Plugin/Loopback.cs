using Calabash.Common;
using ILoggerProvider = Calabash.Common.ILoggerProvider;
using ILogger = Calabash.Common.ILogger;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Tests.PluginServices
{
    /// <summary>
    /// A web server of the test's on 127.0.0.1 and a free port, with WebSockets on.
    /// </summary>
    sealed class Loopback : IAsyncDisposable
    {
        private readonly WebApplication app;

        /// <summary>
        /// The clients block pool threads while they connect (2 s at most); enough threads keep
        /// parallel tests from running into that limit.
        /// </summary>
        static Loopback() => ThreadPool.SetMinThreads(32, 32);

        public Loopback(Action<WebApplication> map)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            app = builder.Build();
            app.UseWebSockets();
            map(app);
            app.StartAsync().Wait();
            Port = new Uri(app.Urls.First()).Port;
        }

        public int Port { get; }

        public string Url => $"http://127.0.0.1:{Port}";

        public ValueTask DisposeAsync() => app.DisposeAsync();

        /// <summary>The next text message, or null once the other side closes.</summary>
        public static async Task<string> Receive(WebSocket ws)
        {
            var buffer = new byte[8192];
            var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return null;
            }
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        }

        public static Task Send(WebSocket ws, string text) =>
            ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    /// <summary>
    /// The framework services the Plugin classes take, in their plainest form.
    /// </summary>
    sealed class Fakes : ILoggerProvider, ILogger, IApplicationHostConfigure, ICalabashServiceProvider, IHttpClientFactory
    {
        public ILogger GetLogger(string name) => this;
        public void Debug(string message) { }
        public void Warn(string message) { }
        public void Error(string message) { }
        public string AppId => "app1";
        public string AppTitle => "app";
        public string ApplicationMutexName => "app";
        public T GetService<T>() => default;
        public T GetService<T>(string key) => default;
        public IEnumerable<T> GetServices<T>() => Enumerable.Empty<T>();
        public HttpClient CreateClient(string name) => new HttpClient();

        /// <summary>The program's argument map, as with "--server-port=&lt;port&gt;".</summary>
        public static IAppCommandLineArgs Args(int serverPort) => new AppCommandLineArgs(new[] { "--server-port=" + serverPort });
    }
}
