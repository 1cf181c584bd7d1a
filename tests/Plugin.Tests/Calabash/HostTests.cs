/*
 * Tests the Calabash host built by Program.BuildHost and its services: what the container
 * resolves, message bus order, component start and stop, the settings file, command-line parsing,
 * the changelog check against a local HTTP server, and the WebSocket route to a registered
 * handler. Each host gets its own temporary data folder and a free loopback port. Hosts are built
 * but not started, except where a test starts a piece by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using Autofac.Core.Resolving;
using Calabash.App.Common;
using Calabash.Common;
using Calabash.Common.Messages;
using Calabash.UI.Common;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Plugin.Abstract;
using Plugin.Abstract.Services;
using Plugin.ChangelogViewer;
using Plugin.Services;
using Xunit;

namespace Plugin.Tests.Calabash
{
    public class HostTests
    {
        /// <summary>
        /// A new folder per call keeps the data files of separate hosts apart.
        /// </summary>
        static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calabash-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Port 0 lets the system pick a free loopback port, which is read back and released for
        /// the host to bind.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The data folder and port come first as --section:key settings, and a test's extra
        /// settings follow them.
        /// </summary>
        static IHost Build(string dataDir, params string[] args) =>
            Program.BuildHost(new[] { "--app:data_folder=" + dataDir, "--app:http_port=" + FreePort() }.Concat(args).ToArray());

        /// <summary>
        /// Polls up to 100 times, 50 ms apart (about 5 s), then checks once more and returns that
        /// result.
        /// </summary>
        static bool Eventually(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void Container_from_the_assembly_resolves_the_non_wpf_services()
        {
            var dir = TempDir();
            using var host = Build(dir);
            var services = host.Services;
            // Path.Combine with one part returns it unchanged, so the data path is the folder
            // given.
            Assert.Equal(Path.Combine(dir), services.GetRequiredService<IAppConfigure>().ApplicationDataPath);
            // In each of these pairs one instance serves both interfaces, and the bus is a single
            // instance.
            Assert.Same(services.GetRequiredService<IAppConfigure>(), services.GetRequiredService<IApplicationHostConfigure>());
            Assert.Same(services.GetRequiredService<IWebSocketMessageHandlerRegister>(), services.GetRequiredService<IWebSocketBusinessKeyProvider>());
            Assert.Same(services.GetRequiredService<IMessageBus>(), services.GetRequiredService<IMessageBus>());
            Assert.NotNull(services.GetRequiredService<IStartupController>());
            Assert.NotNull(services.GetRequiredService<IVersionProvider>().CoreFileVersion);
            Assert.NotNull(services.GetRequiredService<IAppCommandLineArgs>());
            Assert.NotNull(services.GetRequiredService<HttpClientHelper>());
            Assert.NotNull(services.GetRequiredService<ISerializableService>());
            Assert.NotNull(services.GetRequiredService<IComponentManger>());

            var provider = services.GetRequiredService<ICalabashServiceProvider>();
            Assert.Same(services.GetRequiredService<ISysSettingService>(), provider.GetService<ISysSettingService>());
            // The provider returns null for an unregistered type or an unknown view name instead
            // of throwing.
            Assert.Null(provider.GetService<IFormatProvider>());
            Assert.Null(provider.GetService<IViewModel>("no.such.view"));
            // The named view model is a new MessageBox on each request, as MessageHelper needs,
            // since it fills one per dialog.
            Assert.NotSame(Assert.IsType<global::bgm.UI.ViewModels.MessageBox>(provider.GetService<IViewModel>("bgm.messagebox")), provider.GetService<IViewModel>("bgm.messagebox"));
            Assert.Contains(provider.GetServices<Microsoft.Extensions.Hosting.IHostedService>(), p => p.GetType().Name == "GenericWebHostService");

            services.GetRequiredService<ILoggerProvider>().GetLogger("test").Error("written");
            // The logger writes to one file under the data folder's logs, in the form [name]
            // message.
            Assert.Contains("[test] written", File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "logs")).Single()));
        }

        [Fact]
        public void Bus_delivers_by_type_highest_priority_first()
        {
            IMessageBus bus = new MessageBus();
            var seen = new List<string>();
            bus.Subscre<string>(m => seen.Add("1a " + m), 1);
            bus.Subscre<string>(m => seen.Add("9999 " + m), 9999);
            bus.Subscre<string>(m => seen.Add("1b " + m), 1);
            bus.Subscre<AppStarting>(m => seen.Add("starting"), 5);
            bus.Publish("x");
            // Delivery goes by the type argument of Publish: published as object, the string never
            // reaches string subscribers, and AppExiting has no subscriber.
            bus.Publish<object>("not a string subscriber");
            bus.Publish(new AppExiting());
            // Delivery runs from the highest priority down, with ties in subscription order. The
            // check right after Publish expects delivery to be done by then.
            Assert.Equal(new[] { "9999 x", "1a x", "1b x" }, seen);
        }

        class Component : Microsoft.Extensions.Hosting.IHostedService
        {
            public bool Started, Stopped, Fails;
            /// <summary>
            /// With Fails set, StartAsync throws at the call rather than returning a faulted task.
            /// </summary>
            public Task StartAsync(CancellationToken token) => Fails ? throw new InvalidOperationException("no port") : Task.FromResult(Started = true);
            public Task StopAsync(CancellationToken token) => Task.FromResult(Stopped = true);
        }

        class FailingComponent : Component { public FailingComponent() { Fails = true; } }

        class Logs : ILoggerProvider, ILogger
        {
            public ILogger GetLogger(string name) => this;
            public void Debug(string message) { }
            public void Warn(string message) { }
            public void Error(string message) { }
        }

        /// <summary>
        /// Runs a ComponentManger over the components and waits up to 5 s for its completed or
        /// error message on the bus, then shuts it down. It returns that message and the progress
        /// reports, written as total/completed, boxed in a tuple.
        /// </summary>
        static object Initialize(params Component[] components)
        {
            var bus = new MessageBus();
            var result = new TaskCompletionSource<object>();
            bus.Subscre<ComponetInitializeCompleted>(m => result.TrySetResult(m), 1);
            bus.Subscre<ComponetInitializeError>(m => result.TrySetResult(m), 1);
            var manager = new ComponentManger(components, bus, new Logs());
            var progress = new List<string>();
            manager.OnProgress += (total, completed) => progress.Add(total + "/" + completed);
            manager.Initialize();
            Assert.True(result.Task.Wait(5000));
            manager.ShutDown();
            return (result.Task.Result, string.Join(" ", progress));
        }

        [Fact]
        public void Component_manager_starts_in_order_reports_progress_and_stops_what_started()
        {
            Component a = new Component(), b = new Component();
            var (message, progress) = ((object, string))Initialize(a, b);
            Assert.IsType<ComponetInitializeCompleted>(message);
            // Two components report 2/1 then 2/2, one report after each start, and shutdown stops
            // both.
            Assert.Equal("2/1 2/2", progress);
            Assert.True(a.Stopped && b.Stopped);

            Component c = new Component(), failing = new FailingComponent(), d = new Component();
            (message, progress) = ((object, string))Initialize(c, failing, d);
            var error = Assert.IsType<ComponetInitializeError>(message);
            Assert.Equal(nameof(FailingComponent), error.ComponentName);
            Assert.Equal("no port", error.Error.Message);
            // Only c completed before the failure. The error names the failing type and carries
            // its exception, d is never started, and shutdown still stops c.
            Assert.Equal("3/1", progress);
            Assert.True(c.Stopped);
            Assert.False(d.Started || d.Stopped);
        }

        [Fact]
        public void Sys_setting_round_trips_through_the_local_file()
        {
            var dir = TempDir();
            // The first host saves the theme and is disposed. The file is then polled for up to
            // about 5 s before a second host reads the theme back.
            using (var host = Build(dir))
                host.Services.GetRequiredService<ISysSettingService>().SetTheme("dark");
            Assert.True(Eventually(() => File.Exists(Path.Combine(dir, "sys.dat")) && File.ReadAllText(Path.Combine(dir, "sys.dat")).Contains("dark")));
            using (var host = Build(dir))
                Assert.Equal("dark", host.Services.GetRequiredService<ISysSettingService>().Setting.Theme);
        }

        [Fact]
        public void Argument_map_keeps_key_value_pairs_and_the_last_repeat()
        {
            // Only key=value items with one '=' and a non-empty key and value are kept. Plugin.exe
            // and --debug have none, --a=b=c has two, and --empty= and =x have an empty side; the
            // repeated --server-port keeps 9090.
            var args = new AppCommandLineArgs(new[] { "Plugin.exe", "--server-port=8080", "--debug", "--a=b=c", "--empty=", "=x", "--server-port=9090", "--app-name=bgm" });
            Assert.Equal(new Dictionary<string, string> { ["--server-port"] = "9090", ["--app-name"] = "bgm" }, args);
        }

        [Fact]
        public async Task Changelog_is_shown_for_a_newer_dated_remote_info_only()
        {
            var port = FreePort();
            var info = "";
            using var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            // Serves info for any request: 404 with no body while it is empty, else 200 with the
            // JSON. Shows changes it between checks.
            _ = Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    var context = await server.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes(info);
                    context.Response.StatusCode = info == "" ? 404 : 200;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
            var dir = TempDir();
            using var host = Build(dir, $"--api:changelogviewerinfo_url=http://127.0.0.1:{port}/info");
            var service = host.Services.GetRequiredService<IChangelogViewerService>();
            var check = service.GetType().GetMethod("CheckIsNeedShowChangelog", BindingFlags.NonPublic | BindingFlags.Instance);
            // Sets the remote info's update date and the record of the last notified date (null
            // deletes the record), then runs the private check through reflection.
            async Task<bool> Shows(string update, string notified)
            {
                info = update == null ? "" : JsonConvert.SerializeObject(new { id = "1", title = "v2", update, begin = "", end = "", isonline = 1, mdurl = "" });
                var record = Path.Combine(dir, "ChangelogViewerRecord.json");
                if (notified == null) File.Delete(record);
                else File.WriteAllText(record, JsonConvert.SerializeObject(new ChangelogViewerRecord(notified)));
                return await (Task<bool>)check.Invoke(service, null);
            }
            // The changelog is shown when no record exists or the record is older than the update
            // date. It isn't shown for the same date, an update that isn't a date, or a 404.
            Assert.True(await Shows("2026-05-01", null));
            Assert.True(await Shows("2026-05-01", "2026-04-30"));
            Assert.False(await Shows("2026-05-01", "2026-05-01"));
            Assert.False(await Shows("not a date", null));
            Assert.False(await Shows(null, null));
        }

        class Handler : IWebSocketMessageHandler
        {
            public readonly TaskCompletionSource<string> Received = new TaskCompletionSource<string>();
            public readonly TaskCompletionSource Closed = new TaskCompletionSource();
            public void OnClientConnect(IWebSocketClient client) { }
            public void OnCleintData(IWebSocketClient client, byte[] data, MessageType msgType)
            {
                Received.TrySetResult(msgType + " " + Encoding.UTF8.GetString(data));
                client.Send(Encoding.UTF8.GetBytes("pong"), MessageType.Text);
            }
            public void OnClientClosed(IWebSocketClient client) => Closed.TrySetResult();
        }

        [Fact]
        public async Task Web_host_middleware_hands_a_loopback_websocket_to_the_handler_of_its_key()
        {
            // Set before the host is built, so it is in place while BuildHost runs.
            Environment.SetEnvironmentVariable("__ENABLED_WEBSOCKET__", "true");
            var port = FreePort();
            using var host = Program.BuildHost(new[] { "--app:data_folder=" + TempDir(), "--app:http_port=" + port });
            // This assembly's controllers can't be listed here: many of its types need WPF.
            host.Services.GetRequiredService<ApplicationPartManager>().ApplicationParts.Clear();
            var handler = new Handler();
            // The key music is the last path segment of the socket URL below.
            host.Services.GetRequiredService<IWebSocketMessageHandlerRegister>().Register("music", handler);

            var scope = host.Services.GetRequiredService<ILifetimeScope>();
            var service = new TypedService(typeof(Microsoft.Extensions.Hosting.IHostedService));
            // Picks the GenericWebHostService registration among the hosted services and resolves
            // and starts only it, so no other hosted service starts.
            var web = scope.ComponentRegistry.ServiceRegistrationsFor(service).First(p => p.Registration.Activator.LimitType.Name == "GenericWebHostService");
            var webHost = (Microsoft.Extensions.Hosting.IHostedService)scope.ResolveComponent(new ResolveRequest(service, web, Enumerable.Empty<Parameter>()));
            await webHost.StartAsync(CancellationToken.None);
            try
            {
                using var client = new ClientWebSocket();
                await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws/music"), CancellationToken.None);
                await client.SendAsync(Encoding.UTF8.GetBytes("ping"), WebSocketMessageType.Text, true, CancellationToken.None);
                // The handler gets the message type and text, and its pong reply comes back to the
                // client.
                Assert.Equal("Text ping", await handler.Received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
                // 16 bytes hold the four-byte reply.
                var buffer = new byte[16];
                var reply = await client.ReceiveAsync(buffer, CancellationToken.None);
                Assert.Equal("pong", Encoding.UTF8.GetString(buffer, 0, reply.Count));

                // A client that closed leaves no socket behind: stopping the app still closes the open one.
                await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                await handler.Closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
                using var open = new ClientWebSocket();
                await open.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws/music"), CancellationToken.None);
                // StopApplication runs off the test thread, and the still-open socket must receive
                // a Close frame within 5 s. After the client answers the close, stopping must end
                // within 5 s.
                var stopping = Task.Run(() => host.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication());
                reply = await open.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
                Assert.Equal(WebSocketMessageType.Close, reply.MessageType);
                await open.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                await stopping.WaitAsync(TimeSpan.FromSeconds(5));
            }
            finally
            {
                // Stops the web host even when an assertion above fails.
                await webHost.StopAsync(CancellationToken.None);
            }
        }
    }
}
