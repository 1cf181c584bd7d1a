/*
 * Builds the ASP.NET Core pipeline from three environment flags and serves WebSocket clients
 * through handlers chosen by request path. Handlers are registered in a singleton that raises a
 * change event. The middleware keeps its own copy of the handlers, resyncs it on each event and
 * closes the clients of keys that disappear. Each connection is listed under its key while its
 * receive loop runs. Every listed client is closed when the application starts stopping.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Calabash.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;

namespace Calabash.App.Common
{
    /// <summary>
    ///     应用程序启动类
    /// </summary>
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Empty; derived startups override it to register services, such as the "Default" CORS
        /// policy that Configure applies below.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public virtual void ConfigureServices(IServiceCollection services)
        {
        }

        protected IConfiguration Configuration { get; }

        [Obfuscation(Exclude = true)]
        public virtual void Configure(IApplicationBuilder app, ICalabashServiceProvider serviceProvider,
            IWebHostEnvironment env)
        {
            if (env.IsDevelopment()) app.UseDeveloperExceptionPage();

            // A missing or unparsable variable means false; parsing ignores case, so "True"
            // enables a feature but "1" does not.
            bool.TryParse(Environment.GetEnvironmentVariable("__ENABLED_WEBAPI__"), out var __ENABLED_WEBAPI__);
            bool.TryParse(Environment.GetEnvironmentVariable("__ENABLED_WEBSOCKET__"), out var __ENABLED_WEBSOCKET__);
            bool.TryParse(Environment.GetEnvironmentVariable("__ENABLED_FILE_SERVER__"),
                out var __ENABLED_FILE_SERVER__);

            if (__ENABLED_FILE_SERVER__)
            {
                // The www folder beside the binaries is created if absent, since
                // PhysicalFileProvider needs an existing root. A file at www/js/app.js is then
                // served at /static/js/app.js, and files with unknown extensions go out as
                // application/octet-stream.
                var root_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www");
                if (!Directory.Exists(root_path)) Directory.CreateDirectory(root_path);
                var www_root = new PhysicalFileProvider(root_path);

                app.UseStaticFiles(new StaticFileOptions
                {
                    RequestPath = "/static",
                    FileProvider = www_root,
                    ServeUnknownFileTypes = true,
                    DefaultContentType = "application/octet-stream",
                    ContentTypeProvider = new FileExtensionContentTypeProvider()
                });
            }

            // The WebSocket middleware lives inside the Web API branch, so enabling it turns on
            // routing and controllers too.
            if (__ENABLED_WEBSOCKET__) __ENABLED_WEBAPI__ = true;
            if (__ENABLED_WEBAPI__)
            {
                // Routing must come before UseCors and UseEndpoints so CORS can apply to the
                // matched endpoint.
                app.UseRouting();

                app.UseCors("Default");
                if (__ENABLED_WEBSOCKET__)
                {
                    app.UseWebSockets(new WebSocketOptions
                    {
                        KeepAliveInterval = TimeSpan.FromSeconds(10),
                        ReceiveBufferSize = 4096
                    });
                    // Placed before the endpoints, so upgrade requests are handled here and other
                    // requests pass on to the controllers.
                    app.UseMiddleware<WebSocketHandlerMiddleware>();
                }

                app.UseEndpoints(endpoints => { endpoints.MapControllers().RequireCors("Default"); });
            }
        }
    }

    [Inject(LifetimeType.Singleton)]
    internal class WebSocketMessageHandlerRegister : IWebSocketMessageHandlerRegister, IWebSocketBusinessKeyProvider
    {
        private Dictionary<string, IWebSocketMessageHandler> handklers = new Dictionary<string, IWebSocketMessageHandler>();

        public IReadOnlyDictionary<string, IWebSocketMessageHandler> Handklers => handklers;


        public event EventHandler HandklerListChanged;

        /// <summary>
        /// A duplicate key is refused: the first handler stays, false is returned and no event
        /// fires. The event runs synchronously, so the middleware has resynced before this returns.
        /// </summary>
        public bool Register(string business_key, IWebSocketMessageHandler handler)
        {
            var r = handklers.TryAdd(business_key, handler);
            if (r && HandklerListChanged != null) HandklerListChanged(this, EventArgs.Empty);
            return r;
        }
    }


    /// <summary>
    /// ASP.NET Core creates this middleware once, so its handler map, client lists and stop flag
    /// are shared by all requests.
    /// </summary>
    internal class WebSocketHandlerMiddleware
    {
        private readonly IWebSocketBusinessKeyProvider provier;
        private readonly RequestDelegate _next;
        /// <summary>
        /// Once set, every request, WebSocket or not, is passed on to the next middleware.
        /// </summary>
        private bool stoped;

        public WebSocketHandlerMiddleware(RequestDelegate next, IServiceProvider serviceProvider,
           IHostApplicationLifetime applicationLifeTime
        )
        {
            // Hooked to ApplicationStopping so open sockets are closed while the host shuts down.
            applicationLifeTime.ApplicationStopping.Register(OnApplicationStopped);
            // Without a registered provider the map stays empty and no WebSocket request finds a
            // handler.
            provier = serviceProvider.GetService<IWebSocketBusinessKeyProvider>();
            if (provier != null)
            {
                provier.Handklers.ToList().ForEach(p => handlers.TryAdd(p.Key, p.Value));
                provier.HandklerListChanged += OnHandklerListChanged;
            }
            _next = next;
        }

        private void OnApplicationStopped()
        {
            stoped = true;
            // Each list is copied under its lock, because a client whose close completes removes
            // itself from it.
            clients.Values.SelectMany(list => { lock (list) return list.ToList(); }).ToList().ForEach(t => t.Close().Wait());
        }

        private readonly Dictionary<string, IWebSocketMessageHandler> handlers = new Dictionary<string, IWebSocketMessageHandler>();
        private readonly ConcurrentDictionary<string, List<IWebSocketClient>> clients =
            new ConcurrentDictionary<string, List<IWebSocketClient>>();


        /// <summary>
        /// Aligns the local map with the provider. Local keys {a, b} against provider keys {b, c}
        /// keep b and drop a, sending a's clients a close without awaiting it. Key c is added
        /// unless its handler is null.
        /// </summary>
        private void OnHandklerListChanged(object sender, EventArgs e)
        {
            lock (handlers)
            {
                var target_keys = provier.Handklers.Keys.ToList();
                var local_keys = handlers.Keys.ToList();
                var common_keys = local_keys.Intersect(target_keys);
                var new_keyys = target_keys.Except(common_keys).ToList();

                local_keys.Except(common_keys).ToList().ForEach(p =>
                {
                    handlers.Remove(p);
                    if (clients.TryRemove(p, out var list))
                        lock (list) list.ForEach(b => b.Close());
                });

                new_keyys.ForEach(p =>
                {
                    if (provier.Handklers.TryGetValue(p, out var val) && val != null) handlers.Add(p, val);
                });
            }
        }


        public async Task Invoke(HttpContext context)
        {
            if (stoped) 
            {
                await _next(context);
                return;
            }

            if (!context.WebSockets.IsWebSocketRequest)
            {
                await _next(context);
                return;
            }

            // The full path is tried first, then the path with "/ws/" removed: /ws/chat matches a
            // handler keyed "/ws/chat", or else one keyed "chat".
            var path_key = context.Request.Path.Value;
            var path_key2 = path_key.Replace("/ws/", "");

            var key = string.Empty;
            IWebSocketMessageHandler handler;
            // A settings change rewrites the handlers under this lock.
            lock (handlers)
                if (handlers.TryGetValue(path_key, out handler)) key = path_key;
                else if (handlers.TryGetValue(path_key2, out handler)) key = path_key2;

            // Without a match the request ends here, neither upgraded nor passed to the next
            // middleware.
            if (handler == null) return;

            var ct = context.RequestAborted;
            var socket = await context.WebSockets.AcceptWebSocketAsync();
            // The GUID is the client's identity; WebSocketClient compares by it, which lets the
            // list remove this exact client later.
            var clientGuid = Guid.NewGuid().ToString();
            var client = new WebSocketClient(clientGuid, socket, ct);
            var list = clients.GetOrAdd(key, new List<IWebSocketClient>());
            // Clients of one key connect on their own request threads, so the list is locked.
            lock (list) list.Add(client);
            // The client is listed before the handler is told, so a shutdown or key removal can
            // already close it.
            handler.OnClientConnect(client);


            while (true)
            {
                if (ct.IsCancellationRequested) break;

                // A message is gathered from as many 8 KB receives as it needs. A 20 KB message
                // takes at least three receives and reaches the handler as one 20 KB array.
                var buffer = new ArraySegment<byte>(new byte[1024 * 8]);
                byte[] receive_data = null;
                using (var ms = new MemoryStream())
                {
                    try
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            ct.ThrowIfCancellationRequested();

                            result = await socket.ReceiveAsync(buffer, ct);
                            ms.Write(buffer.Array, buffer.Offset, result.Count);
                        } while (!result.EndOfMessage);

                        receive_data = ms.ToArray();
                        var msgType = MessageType.Binary;
                        var is_close = false;
                        switch (result.MessageType)
                        {
                            case WebSocketMessageType.Text:
                                msgType = MessageType.Text;
                                break;
                            case WebSocketMessageType.Binary:
                                msgType = MessageType.Binary;
                                break;
                            case WebSocketMessageType.Close:
                                is_close = true;
                                break;
                            default:
                                break;
                        }

                        if (!is_close) handler.OnCleintData(client, receive_data, msgType);
                    }
                    catch (Exception ex)
                    {
                        // Receive and handler errors are only logged and do not by themselves end
                        // the connection.
                        Console.WriteLine(ex);
                    }
                }

                // After a non-empty message the next receive starts at once. Otherwise an open
                // socket keeps looping, and any other state, such as CloseReceived, ends the loop.
                if (receive_data != null && receive_data.Length > 0)
                {
                    receive_data = null;
                    continue;
                }

                if (socket.State == WebSocketState.Open) continue;
                break;
            }

            // A closed client leaves the list, so shutdown closes only the open ones.
            lock (list) list.Remove(client);
            handler.OnClientClosed(client);
            client.FireClosedEvent();
            socket.Dispose();
        }


        /// <summary>
        /// Equality and hashing use the Id alone, so wrappers with the same Id count as one client.
        /// </summary>
        private class WebSocketClient : CompareObject, IWebSocketClient
        {
            private readonly WebSocket socket;
            private readonly CancellationToken ct;

            internal WebSocketClient(string id, WebSocket socket, CancellationToken ct)
            {
                Id = id;
                this.socket = socket;
                this.ct = ct;
            }

            public string Id { get; }

            protected override IEnumerable<object> GetCompareValue()
            {
                yield return Id;
            }

            public event EventHandler OnClosed;

            public Task Close()
            {
                return socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, ct);
            }

            /// <summary>
            /// The array is sent as one complete message; any MessageType other than Binary goes
            /// out as Text.
            /// </summary>
            public Task Send(byte[] data, MessageType msgType)
            {
                var type = WebSocketMessageType.Text;
                switch (msgType)
                {
                    case MessageType.Text:
                        type = WebSocketMessageType.Text;
                        break;
                    case MessageType.Binary:
                        type = WebSocketMessageType.Binary;
                        break;
                }

                return socket.SendAsync(new ArraySegment<byte>(data), type, true, ct);
            }


            internal void FireClosedEvent()
            {
                // Raises the event once, then unsubscribes every handler, so a second call raises
                // nothing.
                if (OnClosed != null) OnClosed(this, EventArgs.Empty);
                if (OnClosed != null)
                    OnClosed.GetInvocationList().ToList().ForEach(p => OnClosed -= p as EventHandler);
            }
        }
    }
}
