/*
 * Connects the plugin to two WebSocket endpoints and turns their JSON traffic into user, video and
 * source state. ObsPlusSocketClientProvider routes each message by its "command" field to the
 * handler whose CommandName matches. The login and logout handlers raise ReciveMessage, which the
 * client turns into its cached user and a Login or Logout event. BrowserSourceSettingProvider
 * registers as plugin_console on connect, requests video info, and turns "who", "register_list"
 * and video-info replies into readiness, a source-list event and an ObsVideoInfo snapshot.
 * Readiness lives in ManualResetEvents that EndReceiveHandler resets, and the request methods
 * block on SendData.
 */
using Calabash.Common;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Abstract.Services;
using Plugin.Abstract.Services.ObsPlus;
using Plugin.Abstract.Setting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
namespace Plugin.Services
{
    /// <summary>
    /// Envelope shaped as {"command": ..., "data": ...}. Json.NET still reads and writes the
    /// internal fields because they carry JsonProperty.
    /// </summary>
    public class ObsPlusMessage<T> where T : ObsPlusResponseBody
    {
        public ObsPlusMessage(string command, T data)
        {
            Command = command;
            Data = data;
        }
        [JsonProperty("command")]
        internal string Command;
        [JsonProperty("data")]
        internal T Data;
    }

    /// <summary>
    /// OBSPLUS充值回显
    /// </summary>
    public class ObsPlusChargeResponse : ObsPlusResponseBody
    {
        [JsonProperty("pluginId")]
        internal string PluginId;
        [JsonProperty("functionId")]
        internal string FunctionId;
        [JsonProperty("chargeResult")]
        internal bool ChargeResult;
    }
    /// <summary>
    /// Login reply body. Its user fields and access token become the DTO.User cached by
    /// ObsPlusSocketClientProvider.
    /// </summary>
    public class ObsPlusLoginResponse : ObsPlusResponseBody
    {
        [JsonProperty("pluginId")]
        internal string PluginId;
        [JsonProperty("accessToken")]
        internal string AccessToken;
        [JsonProperty("userId")]
        internal string UserId;
        [JsonProperty("nickName")]
        internal string NickName;
        [JsonProperty("faceUrl")]
        internal string FaceUrl;
        [JsonProperty("phoneNumber")]
        internal string PhoneNumber;
    }

    /// <summary>
    /// OBSPLUS用户登出
    /// </summary>
    public class ObsPlusLogoutResponse : ObsPlusResponseBody
    {
        [JsonProperty("pluginId")]
        internal string PluginId;
    }

    /// <summary>
    /// Base for command handlers. Each subclass names the command it answers and parses the raw
    /// JSON itself, and its results reach listeners only through ReciveMessage.
    /// </summary>
    public abstract class ObsPlusMessageHandler : IObsPlusMessageHandler
    {
        protected readonly ILogger logger;
        protected readonly IMessageBus messageBus;
        protected readonly IApplicationHostConfigure applicationHostConfigure;

        public abstract string CommandName { get; }

        public abstract void Handler(string jsonText);

        public ObsPlusMessageHandler(
            ILoggerProvider loggerProvider,
            IMessageBus messageBus,
            IApplicationHostConfigure applicationHostConfigure)
        {
            // The logger is named after the concrete subclass, such as "ObsLoginMessageHandler",
            // not after this base class.
            logger = loggerProvider.GetLogger(GetType().Name);
            this.messageBus = messageBus;
            this.applicationHostConfigure = applicationHostConfigure;
        }

        public event EventHandler<ObsPlusResponseBody> ReciveMessage;

        protected void TriggerReciveMessage(ObsPlusResponseBody message)
        {
            // Subscribers run synchronously inside the subclass's Handler, before it returns.
            ReciveMessage?.Invoke(this, message);
        }
    }
    [Inject(LifetimeType.Singleton)]
    public class ObsLoginMessageHandler :
        ObsPlusMessageHandler,
        IObsPlusMessageHandler
    {
        public ObsLoginMessageHandler(
            ILoggerProvider loggerProvider,
            IMessageBus messageBus,
            IApplicationHostConfigure applicationHostConfigure) :
            base(loggerProvider, messageBus, applicationHostConfigure)
        {
        }

        public override string CommandName => ObsPlusCommandsResource.LoginResponse;

        public override void Handler(string jsonText)
        {
            try
            {
                // A reply without a data object leaves Data null, and the event is still raised
                // with null; ObsPlusSocketClientProvider then matches neither reply type and
                // ignores it. A JSON text of null makes response null, and the resulting exception
                // is only logged.
                var response = JsonConvert.DeserializeObject<ObsPlusMessage<ObsPlusLoginResponse>>(jsonText);
                TriggerReciveMessage(response.Data);
            }
            catch (Exception ex)
            {
                logger.Error($"hanlder obs login res err. {ex.Message} {ex.StackTrace}");
            }
        }
    }
    [Inject(LifetimeType.Singleton)]
    public class ObsLogoutHandler :
        ObsPlusMessageHandler,
        IObsPlusMessageHandler
    {
        public ObsLogoutHandler(
            ILoggerProvider loggerProvider,
            IMessageBus messageBus,
            IApplicationHostConfigure applicationHostConfigure) :
            base(loggerProvider, messageBus, applicationHostConfigure)
        {
        }

        public override string CommandName => ObsPlusCommandsResource.LogoutResponse;

        public override void Handler(string jsonText)
        {
            try
            {
                // Same flow as the login handler: Data is passed on even when null, and any
                // failure is logged rather than rethrown.
                var response = JsonConvert.DeserializeObject<ObsPlusMessage<ObsPlusLogoutResponse>>(jsonText);
                TriggerReciveMessage(response.Data);
            }
            catch (Exception ex)
            {
                logger.Error($"hanlder obs login res err. {ex.Message} {ex.StackTrace}");
            }
        }
    }

    [Inject(LifetimeType.Singleton)]
    public class ObsChargeMessageHandler : ObsPlusMessageHandler, IObsPlusMessageHandler
    {
        public ObsChargeMessageHandler(ILoggerProvider loggerProvider, IMessageBus messageBus, IApplicationHostConfigure applicationHostConfigure) : base(loggerProvider, messageBus, applicationHostConfigure)
        {
        }

        public override string CommandName => ObsPlusCommandsResource.ChargeResponse;

        public override void Handler(string jsonText)
        {
            try
            {
                var response = JsonConvert.DeserializeObject<ObsPlusMessage<ObsPlusChargeResponse>>(jsonText);
                // Replies whose pluginId differs from this application's AppId stop here. A
                // missing data object throws a NullReferenceException, which the catch logs.
                if (response.Data.PluginId != applicationHostConfigure.AppId)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                logger.Error($"hanlder obs charge res err. {ex.Message}");
            }
        }
    }

    /// <summary>
    /// ObsPlusSocketClientProvider sends the login and charge requests, and the response names
    /// serve as the CommandName keys that incoming messages are routed by.
    /// BrowserSourceSettingProvider sends ResolutionRequest.
    /// </summary>
    internal static class ObsPlusCommandsResource
    {
        internal static string LoginRequest = "plugin_login_request";

        internal static string LoginResponse = "plugin_login_response";
        internal static string ChargeRequest = "plugin_charge_request";

        internal static string ChargeResponse = "plugin_charge_response";

        internal static string LogoutResponse = "plugin_logout_response";

        internal static string ResolutionRequest = "get_obs_vide_info";
        /// <summary>
        /// Same text as the literal that BrowserSourceSettingProvider.HandlerMessage compares
        /// commands against.
        /// </summary>
        internal static string ResolutionResponse = "get_obs_video_info_resp";
    }

    /// <summary>
    /// Client for the server named "shop". It keeps the logged-in user and a readiness flag, and
    /// sends login and charge requests tagged with this application's AppId.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class ObsPlusSocketClientProvider :
        WebSocketClientProvider,
        IObsPlusUserProvider,
        IObsPlusProvider
    {
        public override string ServerName => "shop";
        public event EventHandler Login;
        public event EventHandler Logout;

        private readonly string pluginId;
        private readonly IReadOnlyDictionary<string, IObsPlusMessageHandler> handlers;
        /// <summary>
        /// Set at the start of SendWhenConnect and reset by EndReceiveHandler. IsReady, WaitReady,
        /// RequstLogin and RequestCharge all read it.
        /// </summary>
        private ManualResetEvent ready_event = new ManualResetEvent(false);

        public ObsPlusSocketClientProvider(
            ILoggerProvider loggerProvider,
            IAppCommandLineArgs commandLines,
            IApplicationHostConfigure applicationHostConfigure,
            IEnumerable<IObsPlusMessageHandler> messageHandlers) :
            base(loggerProvider.GetLogger("ObsPlusSocketClientProvider"),
                 commandLines)
        {
            pluginId = applicationHostConfigure.AppId;
            // ToDictionary throws ArgumentException if two handlers report the same CommandName,
            // so command names must be unique across the injected handlers.
            handlers = messageHandlers.ToDictionary(t => t.CommandName, t => t);
            // Only handlers derived from ObsPlusMessageHandler expose ReciveMessage. Other
            // IObsPlusMessageHandler implementations still receive messages, but their results are
            // not heard here. Subscribing happens before TryStartConnect is called.
            foreach (var item in handlers.Values.OfType<ObsPlusMessageHandler>())
            {
                item.ReciveMessage += Handler_ReciveMessage;
            }
            TryStartConnect();
        }

        /// <summary>
        /// Sends {"command":"plugin_login_request","data":{"pluginId":...}}. The reply comes back
        /// as plugin_login_response and goes to ObsLoginMessageHandler.
        /// </summary>
        private async Task RequestToken()
        {
            var data = new Dictionary<string, object>
            {
                { "pluginId",pluginId}
            };
            var body = new Dictionary<string, object>
            {
                { "command",ObsPlusCommandsResource.LoginRequest},
                { "data",data }
            };
            await SendData(body, CancellationToken.None);
        }

        protected override void HandlerMessage(string json)
        {
            // A JSON text of null yields a null JObject and is ignored. A message with no string
            // command, or with a command that has no handler, is dropped without notice.
            var package = JsonConvert.DeserializeObject<JObject>(json);
            if (package == null)
            {
                return;
            }
            var command = package.SelectToken("command")?.Value<string>();
            if (command != null && handlers.TryGetValue(command, out var cmdHanlder))
            {
                // The handler parses the full text again into its own typed envelope.
                cmdHanlder.Handler(json);
            }
        }

        /// <summary>
        /// With no timeout, this blocks until SendWhenConnect sets the event. With a timeout, it
        /// returns false if that time passes first.
        /// </summary>
        public bool WaitReady(TimeSpan? timeout = null)
        {
            if (timeout == null) 
            {
                return ready_event.WaitOne();
            }
            return ready_event.WaitOne(timeout.Value);
        }

        protected override async Task SendWhenConnect()
        {
            // Readiness is signalled before the token request is sent, so IsReady is already true
            // while the automatic login request is in flight.
            ready_event.Set();
            await RequestToken();
        }

        protected override void EndReceiveHandler()
        {
            // After the receive loop ends, IsReady stays false until the next connection runs
            // SendWhenConnect again.
            ready_event.Reset();
        }
        /// <summary>
        /// 向OBSPLUS发起请求获取TOKEN
        /// </summary>
        public void RequstLogin()
        {
            // Returns without doing anything when not ready. Otherwise it blocks the caller until
            // the request has been sent, not until the login reply arrives.
            if (!IsReady)
            {
                return;
            }
            RequestToken().Wait();
        }
        /// <summary>
        /// 向OBSPLUS发起充值请求
        /// </summary>
        public void RequestCharge()
        {
            if (!IsReady)
            {
                return;
            }
            var data = new Dictionary<string, object>
            {
                { "pluginId",pluginId}
            };
            var body = new Dictionary<string, object>
            {
                { "command",ObsPlusCommandsResource.ChargeRequest},
                { "data",data }
            };
            // Blocks until the send completes; the outcome arrives later as
            // plugin_charge_response.
            SendData(body, CancellationToken.None).Wait();
        }
        /// <summary>
        /// Socket连接及可用性是否准备好
        /// </summary>
        public bool IsReady => ready_event.WaitOne(0);

        /// <summary>
        /// A login reply replaces the cached user and raises Login. A logout reply clears it and
        /// raises Logout. Anything else, including null, is ignored.
        /// </summary>
        private void Handler_ReciveMessage(object sender, ObsPlusResponseBody e)
        {
            if (e is ObsPlusLoginResponse loginResponse)
            {
                user = new DTO.User(
                    loginResponse.UserId,
                    loginResponse.NickName,
                    loginResponse.FaceUrl,
                    loginResponse.PhoneNumber,
                    loginResponse.AccessToken, null, int.MaxValue);
                Login?.Invoke(this, EventArgs.Empty);
                return;
            }
            if (e is ObsPlusLogoutResponse)
            {
                user = null;
                Logout?.Invoke(this, EventArgs.Empty);
            }
        }

        private DTO.User user;
        /// <summary>
        /// Explicit implementation, so the cached user is visible only through
        /// IObsPlusUserProvider. It is null before the first login reply and after a logout.
        /// </summary>
        IUser IObsPlusUserProvider.User => user;
    }

    /// <summary>
    /// Client for the server named "plugin". It registers as the plugin console, tracks OBS video
    /// settings and registered sources, and sends source commands as {"cmd": ...,
    /// "target_source_ids": [...], "data": ...} packages.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class BrowserSourceSettingProvider :
        WebSocketClientProvider,
        IVideoInfoProvider,
        IOBSPlusBrowserSourceSettingProvider,
        IBrowserSourceSettingProvider,
        ISourceSettingProvider,
        IHostedService
    {
        private ObsVideoInfo videoInfo;
        private IRegister who;
        private readonly IHttpClientFactory http_client_factory;

        /// <summary>
        /// True once any video-info reply has been handled. Unlike ready_event, nothing here resets
        /// it, so it stays true across reconnects.
        /// </summary>
        bool IVideoInfoProvider.IsReady => video_ready_event.WaitOne(0);

        IVideoInfo IVideoInfoProvider.VideoSetting => videoInfo;

        public event EventHandler VideoSettingChanged;

        /// <summary>
        /// Sends the video-info request and blocks on SendData's result. The answer arrives later
        /// through HandlerMessage.
        /// </summary>
        public bool GetVideoResolution()
        {
            var package = new Dictionary<string, object>
            {
                {"cmd",ObsPlusCommandsResource.ResolutionRequest},
                {"data",null }
            };
            return SendData(package, CancellationToken.None).Result;
        }

        private void VideoInfoMessageHandler(Package package)
        {
            var dataObject = package.Value;
            if (dataObject is null)
            {
                return;
            }
            var root = dataObject.SelectToken("data.result");
            // Each missing value falls back to a default: 800x600 for base and output size, and
            // 60/1 for fps. Example: a result holding only base_width 1920 and output_width 1280
            // gives base 1920x600, output 1280x600 and 60 fps.
            int baseWidth = root?.SelectToken("base_width")?.Value<int?>() ?? 800;
            int bassHeight = root?.SelectToken("base_height")?.Value<int?>() ?? 600;
            int outputHeight = root?.SelectToken("output_height")?.Value<int?>() ?? 600;
            int outputWidth = root?.SelectToken("output_width")?.Value<int?>() ?? 800;

            int fpsNum = root?.SelectToken("fps_num")?.Value<int?>() ?? 60;
            int fpsDen = root?.SelectToken("fps_den")?.Value<int?>() ?? 1;
            videoInfo = new ObsVideoInfo(baseWidth, bassHeight, outputWidth, outputHeight, fpsNum, fpsDen);
            // The event is set before subscribers are told, so a VideoSettingChanged handler
            // already sees IsReady as true and the new VideoSetting.
            video_ready_event.Set();
            VideoSettingChanged?.Invoke(this, EventArgs.Empty);
        }

        bool IVideoInfoProvider.WaitReady(TimeSpan? timeout)
        {
            if (timeout == null)
            {
                return video_ready_event.WaitOne();
            }
            return video_ready_event.WaitOne(timeout.Value);
        }

        public override string ServerName => "plugin";
        private ManualResetEvent video_ready_event = new ManualResetEvent(false);
        /// <summary>
        /// Starts as AppId, but the constructor replaces it with IPluginConfigProvider.PluginId
        /// when that service is available. It identifies this plugin in the regist package and in
        /// the bridge HTTP query.
        /// </summary>
        internal readonly string plugin_id = "";
        /// <summary>
        /// Signals that a "who" reply has arrived on the current connection; EndReceiveHandler
        /// resets it.
        /// </summary>
        private ManualResetEvent ready_event = new ManualResetEvent(false);
        public BrowserSourceSettingProvider(
            ILoggerProvider loggerProvider,
            ICalabashServiceProvider calabashServiceProvider,
            IAppCommandLineArgs commandLines,
            IHttpClientFactory httpClientFactory,
            IApplicationHostConfigure applicationHostConfigure) :
            base(loggerProvider.GetLogger("BrowserSourceSettingProvider"),
                 commandLines)
        {
            http_client_factory = httpClientFactory;
            plugin_id = applicationHostConfigure.AppId;
            var pluginConfigProvider = calabashServiceProvider.GetService<IPluginConfigProvider>();
            if (pluginConfigProvider != null)
            {
                plugin_id = pluginConfigProvider.PluginId;
            }
            TryStartConnect();
        }

        /// <summary>
        /// Registers as plugin_console under plugin_id, then asks for the video settings; both
        /// sends finish before this returns. Readiness itself waits for the server's "who" reply.
        /// </summary>
        protected override async Task SendWhenConnect()
        {
            var data = new Dictionary<string, object>{
                {"cmd","regist" },{"role","plugin_console" },{"plugin_id",plugin_id }
            };
            await SendData(data, CancellationToken.None);
            GetVideoResolution();
        }

        protected override void HandlerMessage(string json_text)
        {
            if (!BridgeMessageHelper.TryGetPackage(json_text, out var package))
            {
                return;
            }
            if (package.Command == "who")
            {
                this.who = BridgeMessageHelper.ConvertToWho(package);
                ready_event.Set();
                return;
            }
            if (package.Command == "register_list")
            {
                var srcList = BridgeMessageHelper.ConvertToRegistList(package);
                var sourceSrcList = srcList.OfType<ISourceRegister>().ToList();
                // The source-list event is raised on a separate task so that subscribers do not
                // hold up message handling. Successive lists may therefore reach subscribers in
                // either order.
                var task = new Task(() => { TriggerSourceRegistrListChanged(sourceSrcList); });
                task.Start();
                return;
            }
            // Matches the text of ObsPlusCommandsResource.ResolutionResponse.
            if (package.Command == "get_obs_video_info_resp")
            {
                VideoInfoMessageHandler(package);
                return;
            }
        }

        protected override void EndReceiveHandler()
        {
            ready_event.Reset();
        }

        private void TriggerSourceRegistrListChanged(IEnumerable<ISourceRegister> source_register_list)
        {
            if (SourceListChanged != null)
            {
                SourceListChanged(this, source_register_list);
            }
        }

        public event EventHandler<IEnumerable<ISourceRegister>> SourceListChanged;

        public bool IsReady => ready_event.WaitOne(0);

        /// <summary>
        /// Availability is taken from IsConnectError alone.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                ws_connected_event.WaitOne(0);
                return !IsConnectError;
            }
        }

        /// <summary>
        /// All ids go out in one add_source package, and the caller blocks until SendData
        /// completes.
        /// </summary>
        public bool AddSourceToOBS(IEnumerable<string> source_id_list)
        {
            var package = new Dictionary<string, object>
            {
                {"cmd","add_source" },
                { "data",source_id_list.ToArray() }
            };
            return SendData(package, CancellationToken.None).Result;
        }

        public bool WaitReady(TimeSpan? timeout = null)
        {
            if (timeout == null)
            {
                return ready_event.WaitOne();
            }
            return ready_event.WaitOne(timeout.Value);
        }

        /// <summary>
        /// 修改浏览器源的宽高
        /// </summary>
        /// <param name="source_id"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public bool SetSize(string source_id, int width, int height)
        {
            // Produces
            // {"cmd":"set_size","target_source_ids":[source_id],"data":{"width":1280,"height":720}}
            // for a width of 1280 and a height of 720.
            var data = new Dictionary<string, object>
            {
                { "width",width},
                { "height",height}
            };
            var package = new Dictionary<string, object>
            {
                { "cmd","set_size" },
                { "target_source_ids",new string[] { source_id} },
                { "data", data }
            };
            return SendData(package, CancellationToken.None).Result;
        }

        /// <summary>
        /// Same add_source command as AddSourceToOBS, but for a single id; the send result is
        /// discarded.
        /// </summary>
        public void CreateSource(string sourceId)
        {
            var package = new Dictionary<string, object>
            {
                {"cmd","add_source" },
                { "data",new string[] { sourceId } }
            };
            _ = SendData(package, CancellationToken.None).Result;
        }

        public void SetFromJson(string sourceId, string json)
        {
        }

        /// <summary>
        /// 设置source的url
        /// </summary>
        /// <param name="source_id"></param>
        /// <param name="url"></param>
        public bool SetUrl(string source_id, string url)
        {
            // Here data is the URL string itself rather than an object.
            var package = new Dictionary<string, object>
            {
                { "cmd","set_url" },
                { "target_source_ids",new string[] { source_id} },
                { "data", url }
            };
            return SendData(package, CancellationToken.None).Result;
        }

        /// <summary>
        /// 设置source可见性
        /// </summary>
        public bool SetVisible(string sourceId, bool visible)
        {
            return false;
        }
        /// <summary>
        /// 获取source可见性
        /// </summary>
        public bool GetVisible(string sourceId)
        {
            return true;
        }

        /// <summary>
        /// 获取obs存在的source
        /// </summary>
        public IEnumerable<ISourceRegister> GetSourceList()
        {
            // Returned when no port is known, when the HTTP status is not successful, or when the
            // request or parsing throws.
            var empty_list = new ISourceRegister[0];
            if (server_port <= 0)
            {
                return empty_list;
            }
            // Asks the local bridge over HTTP for the sources registered with role plugin_source
            // under this plugin_id. It blocks on both the request and the body read.
            var api_path = $"http://127.0.0.1:{server_port}/api/bridge?id={plugin_id}&role=plugin_source";
            try
            {
                var http_client = http_client_factory.CreateClient();
                var response = http_client.GetAsync(api_path).Result;
                if (!response.IsSuccessStatusCode)
                {
                    return empty_list;
                }
                var start_json_obj = JsonConvert.DeserializeObject<JObject>(response.Content.ReadAsStringAsync().Result);
                var start_bridge_dto = BridgeMessageHelper.ConvertToRegistList(start_json_obj);
                return start_bridge_dto.OfType<ISourceRegister>().ToList();
            }
            catch (Exception) { }
            return empty_list;
        }
    }


    /// <summary>
    /// Immutable snapshot of one video-info reply. The frame rate is the fraction FpsNum/FpsDen;
    /// for example, 30000/1001 is about 29.97 fps.
    /// </summary>
    class ObsVideoInfo : IVideoInfo
    {
        public ObsVideoInfo(int baseWidth,
            int baseHeight,
            int outputWidth,
            int outputHeight,
            int fpsNum,
            int fpsDen)
        {
            BaseWidth = baseWidth;
            BaseHeight = baseHeight;
            OutputHeight = outputHeight;
            OutputWidth = outputWidth;
            FpsNum = fpsNum;
            FpsDen = fpsDen;
        }

        public int BaseWidth { get; }
        public int BaseHeight { get; }
        public int OutputHeight { get; }

        public int OutputWidth { get; }

        public int FpsNum { get; }

        public int FpsDen { get; }
    }
}
