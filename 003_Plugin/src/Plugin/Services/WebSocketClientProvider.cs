/*
 * The base for a hosted service that connects to a local WebSocket server on the port given by
 * --server-port and puts each received text message, as a string, into the inherited message
 * queue. A subclass calls TryStartConnect, which starts Receive, waiting on ws_open_event, and
 * Connect, which sets that event once the socket opens and then calls SendWhenConnect.
 * ConsumerHandler forwards queued strings to HandlerMessage, and SendData serializes objects to
 * JSON text frames. StartAsync does nothing; StopAsync closes the socket and waits for the receive
 * loop to end.
 */
using Calabash.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Services
{
    public abstract class WebSocketClientProvider : MessageConsumerAbstract<string>, IHostedService
    {
        /// <summary>
        /// Stays -1 when the argument is missing or not an integer, which stops TryStartConnect
        /// from connecting.
        /// </summary>
        protected readonly int server_port = -1;
        protected ClientWebSocket ws_client = null;
        protected Task receive_task;
        /// <summary>
        /// Set by Connect on success and by StopAsync. Only Receive waits on it, so an auto-reset
        /// event releases that one wait.
        /// </summary>
        protected AutoResetEvent ws_open_event = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset and set in Connect's finally, so every IsConnectError read after that
        /// returns at once.
        /// </summary>
        protected ManualResetEvent ws_connected_event = new ManualResetEvent(false);
        private const string server_port_parameter_name = "--server-port";
        private bool connect_error = false;
        public abstract string ServerName { get; }

        public WebSocketClientProvider(
            ILogger logger,
            IAppCommandLineArgs commandLines) : base(logger)
        {
            // Example: a value of "9000" for --server-port gives port 9000; "abc" fails
            // int.TryParse and leaves -1.
            if (commandLines.TryGetValue(server_port_parameter_name, out var server_prot_value) && int.TryParse(server_prot_value, out var port_value))
            {
                server_port = port_value;
            }
        }
        protected void TryStartConnect()
        {
            // A port of 0 or below, including the -1 default, leaves ws_client null, so SendData
            // returns false and StopAsync returns at once.
            if (server_port > 0)
            {
                ws_client = new ClientWebSocket();
                // A null proxy makes the client connect directly to the loopback address.
                ws_client.Options.Proxy = null;
                // Receive blocks on ws_open_event until Connect succeeds. The event stays set
                // until one wait uses it, so the two tasks may start in either order.
                receive_task = Task.Run(Receive);
                Task.Run(Connect);
                Start();
            }
        }

        private async Task Connect()
        {
            var ws_url = $"ws://127.0.0.1:{server_port}/{ServerName}";
            try
            {
                // Cancelled after 2 seconds; a timeout is treated as a failure and reported
                // through OnConnectError.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    await ws_client.ConnectAsync(new Uri(ws_url), cts.Token);
                // Releases Receive only on success; after a failure, Receive keeps waiting until
                // StopAsync sets the event.
                ws_open_event.Set();
                connect_error = false;
                // Exceptions from SendWhenConnect are caught below as well, so a failure here sets
                // connect_error and calls OnConnectError even though the socket opened.
                await SendWhenConnect();
            }
            catch (Exception ex)
            {
                connect_error = true;
                logger.Error($"connect ws_server {ws_url} err.msg {ex.Message}");
                OnConnectError();
            }
            finally
            {
                // Runs after both outcomes, so IsConnectError never waits longer than one connect
                // attempt plus SendWhenConnect.
                ws_connected_event.Set();
            }
        }

        protected abstract Task SendWhenConnect();

        /// <summary>
        /// receive_task completes when the loop and EndReceiveHandler have run, and StopAsync
        /// awaits it.
        /// </summary>
        private async Task Receive()
        {
            // A 4 KiB receive buffer; longer messages arrive as several results and are collected
            // in ms.
            var buffer = new byte[1024 * 4];
            MemoryStream ms = new MemoryStream();
            ws_open_event.WaitOne();
            try
            {
                if (ws_client != null && ws_client.State == WebSocketState.Open)
                {
                    var result = await ws_client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    // The loop ends when the server sends a close frame, seen either as a
                    // CloseStatus or as a Close message type.
                    while (result.CloseStatus == null)
                    {
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            break;
                        }
                        // Example: a 10,000-byte message arrives as 4,096 and 4,096 bytes without
                        // EndOfMessage, both written to ms, then 1,808 bytes with EndOfMessage,
                        // which are appended to give all 10,000 bytes.
                        if (result.EndOfMessage == false)
                        {
                            if (result.Count > 0)
                            {
                                ms.Write(buffer, 0, result.Count);
                            }
                        }
                        else
                        {
                            // A last fragment may be empty and still end a message.
                            if (result.Count > 0 || ms.Length > 0)
                            {
                                byte[] bytes = null;
                                // A message that fits in one result is copied straight from the
                                // buffer, without going through ms.
                                if (ms.Length == 0)
                                {
                                    bytes = buffer.Take(result.Count).ToArray();
                                }
                                else
                                {
                                    ms.Write(buffer, 0, result.Count);
                                    bytes = ms.ToArray();
                                    // A fresh stream is used because ToArray leaves the content in
                                    // place, and the next message must start empty.
                                    ms.Dispose();
                                    ms = new MemoryStream();
                                }

                                if (bytes != null && bytes.Length > 0)
                                {
                                    try
                                    {
                                        // Decoded as UTF-8. A failure here or in EnqueueMessage is
                                        // logged, and only this message is lost.
                                        string json = Encoding.UTF8.GetString(bytes);
                                        EnqueueMessage(json);
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Error(ex.Message);
                                    }
                                }
                            }
                        }
                        result = await ws_client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from ReceiveAsync, such as a dropped connection, end the loop; they are
                // logged and EndReceiveHandler still runs.
                logger.Error($"Websocket Error, {ex.Message}");
            }
            finally
            {
                ms.Close();
                ms.Dispose();
            }
            EndReceiveHandler();
        }

        protected abstract void EndReceiveHandler();

        /// <summary>
        /// Drops null or empty strings; anything else goes to the subclass's HandlerMessage.
        /// </summary>
        public override void ConsumerHandler(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return;
            }
            HandlerMessage(data);
        }

        protected abstract void HandlerMessage(string json);


        /// <summary>
        /// Returns false without sending when the client is missing or not open. The object is
        /// serialized with Json.NET and sent as one complete text frame. Send failures, including
        /// cancellation through ct, are swallowed and return false, while a serialization error is
        /// thrown to the caller.
        /// </summary>
        protected async Task<bool> SendData(object data, CancellationToken ct)
        {
            if (ws_client == null)
            {
                return false;
            }
            if (ws_client.State != WebSocketState.Open)
            {
                return false;
            }
            var buffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            try
            {
                await ws_client.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, ct);
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Called from Connect's catch after a failed connect or a failed SendWhenConnect; empty by
        /// default.
        /// </summary>
        protected virtual void OnConnectError()
        {
        }

        /// <summary>
        /// Does no work at host start; connecting begins only when a subclass calls
        /// TryStartConnect.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The client is closed when it was open and disposed in every case. Setting ws_open_event
        /// lets a Receive that is still waiting run, see a non-open state, and exit.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            if (ws_client == null)
            {
                return;
            }
            if (ws_client.State == WebSocketState.Open)
            {
                // Only an open socket sends the close handshake; in any other state the client
                // goes straight to Dispose.
                await ws_client.CloseAsync(WebSocketCloseStatus.Empty, null, cancellationToken);
            }
            ws_client.Dispose();
            ws_open_event.Set();
            if (receive_task != null)
            {
                await receive_task;
            }
            // Disposed only after receive_task has ended, so Receive never waits on a disposed
            // handle.
            ws_open_event.Dispose();
        }
        public bool IsConnectError
        {
            get
            {
                // Blocks until Connect has finished. If no connection was started, because the
                // port was not positive or TryStartConnect was never called, this waits forever.
                ws_connected_event.WaitOne();
                return connect_error;
            }
        }
    }
}
