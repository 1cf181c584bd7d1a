/*
 * Base for services that send usage reports as signed JSON POST requests. GetReportMessage builds
 * the payload from the current user, device id, debug flag and application id and title, and Log
 * passes it to Report while turning any failure into an error log entry. Report signs each request
 * with a timestamp and its hash, wraps the payload in ReportReuqest and throws when the server
 * answers with a non-success status. Listener, when a subclass calls it, sends a "clocking" report
 * every ten minutes without end.
 */
using Calabash.Common;
using Newtonsoft.Json;
using Plugin.Abstract;
using Plugin.Abstract.Services;
using Plugin.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Plugin.Services
{
    public abstract class ReportService
    {
        protected readonly ILogger logger;
        protected readonly IMessageBus messageBus;
        protected readonly IMachineIdentityProvider machineIdentityProvider;
        protected readonly IUserService userService;
        protected readonly IApplicationHostConfigure applicationHostConfigure;
        protected readonly HttpClient client;
        /// <summary>
        /// Read once from the debug service at construction; later changes are not seen.
        /// </summary>
        protected bool isDebug;
        protected readonly string url = "https://logger.belrano.example/api/Log";

        public ReportService(ILoggerProvider loggerProvider, IMachineIdentityProvider machineIdentityProvider, IUserService userService, IDebugService debugService, IHttpClientFactory httpClientFactory, IApplicationHostConfigure applicationHostConfigure)
        {
            this.logger = loggerProvider.GetLogger(GetType().Name);
            this.machineIdentityProvider = machineIdentityProvider;
            this.userService = userService;
            this.applicationHostConfigure = applicationHostConfigure;
            this.isDebug = debugService.IsDebugEnabled;
            // One client per service; Report rewrites its default headers on every call.
            this.client = httpClientFactory.CreateClient();
        }

        protected virtual void Listener()
        {
            // The loop has no exit, and each failure is logged so that the next ten-minute cycle
            // still runs.
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromMinutes(10));
                        await this.Log("clocking");
                    }
                    catch (Exception err)
                    {
                        this.logger.Error("clocking err." + err.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Never throws: serialization, network and status errors from Report are only logged.
        /// </summary>
        protected virtual async Task Log(string action)
        {
            try
            {
                await Report(this.GetReportMessage(action));
            }
            catch (Exception err)
            {
                this.logger.Error("log err." + err.Message);
            }
        }

        public Dictionary<string, object> GetReportMessage(string action)
        {
            var dic = new Dictionary<string, object>();
            // With no signed-in user, both fields are empty strings instead of null.
            var userid = userService.User?.Id ?? "";
            var phoneNumber = userService.User?.PhoneNumber ?? "";
            dic.Add("UserId", userid);
            dic.Add("PhoneNumber", phoneNumber);
            dic.Add("DeviceId", machineIdentityProvider.DeviceId);
            dic.Add("Action", action);
            dic.Add("IsDebug", isDebug);
            // A single entry keyed by the app id and holding the app title.
            var sources = new Dictionary<string, string>()
            {
                { this.applicationHostConfigure.AppId, this.applicationHostConfigure.AppTitle }
            };
            dic.Add("Sources", sources);
            return dic;
        }

        public async Task<bool> Report(object msg)
        {
            // The same seconds value feeds both the sign header and the timespan header.
            var timespan = GetTimeSpan();
            var sign = $"__Logger__{timespan}__Logger__".Md5();

            // Clearing first leaves exactly one sign and one timespan value per request instead of
            // accumulating them.
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Add("sign", sign);
            client.DefaultRequestHeaders.Add("timespan", $"{timespan}");

            // messageType carries the app id, and type is always "shop".
            var json = JsonConvert.SerializeObject(new ReportReuqest(msg, applicationHostConfigure.AppId, "shop"));
            const string contentType = "application/json";

            var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
            var paramContent = new StreamContent(ms, (int)ms.Length);
            paramContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);

            var response = await client.PostAsync(this.url, paramContent);
            // Throws HttpRequestException on a non-success status; the body is read below but not
            // used.
            response.EnsureSuccessStatusCode();

            await response.Content.ReadAsStringAsync();

            return true;
        }

        private long GetTimeSpan()
        {
            // Unix time in whole seconds.
            return DateTimeOffset.Now.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Wire shape of a report: the payload plus two labels, with JSON names set by the
        /// attributes.
        /// </summary>
        internal class ReportReuqest
        {
            [JsonProperty("message")]
            internal object Message;

            [JsonProperty("messageType")]
            internal string MessageType;

            [JsonProperty("type")]
            internal string Type;

            public ReportReuqest(object message, string messageType, string type)
            {
                this.Message = message;
                this.MessageType = messageType;
                this.Type = type;
            }

        }
    }
}
