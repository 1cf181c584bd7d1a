/*
 * Loads and saves a settings object of type T at the url field on a server, sending the current
 * user's bearer token. Loading waits on the user service, issues a GET and passes the body to the
 * subclass's ResponseHandler, which can call DeserializeResponse to unwrap a ShopResponse
 * envelope. Saving posts the serialized settings on a thread-pool task. Concurrent saves are
 * coalesced through the saving counter and tempSettings, so a burst of saves ends with the newest
 * settings posted. Both paths share the JSON settings, which carry any converter the subclass
 * returns from GetConverter.
 */
using Calabash.Common;
using Newtonsoft.Json;
using Plugin.Abstract.Services;
using Plugin.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Services
{
    public abstract class BaseCloudSettingProvider<T> : ISettingProvider<T>
    {
        protected readonly ILogger logger;
        protected readonly IHttpClientFactory httpClientFactory;
        protected readonly HttpClient httpClient;
        protected readonly IUserService userService;
        protected readonly JsonSerializerSettings jsonSerializerSettings;
        /// <summary>
        /// Set by the subclass and read at each load or save, so a change applies to the next
        /// request.
        /// </summary>
        protected string url;
        public BaseCloudSettingProvider(ILoggerProvider loggerProvider, IHttpClientFactory httpClientFactory, IUserService userService)
        {
            this.logger = loggerProvider.GetLogger(this.GetType().Name);
            this.httpClientFactory = httpClientFactory;
            this.userService = userService;
            jsonSerializerSettings = new JsonSerializerSettings();
            // Called from the base constructor, so GetConverter runs before the subclass's
            // constructor body and cannot rely on fields set there.
            AddJsonConverter();
        }

        private void AddJsonConverter()
        {
            var converter = GetConverter();
            if (converter != null)
            {
                this.jsonSerializerSettings.Converters.Add(converter);
            }
        }

        protected abstract Plugin.Common.AbstractConverter GetConverter();
        public T LoadSettingsFromCloud()
        {
            var url = this.url;
            try
            {
                // Waits on the user service before reading User, so the request carries the token
                // that exists once the service is ready.
                this.userService.Wait();
                HttpClient client = httpClientFactory.CreateClient();
                var token = this.userService.User?.Token;
                client.SetBearerToken(token);
                // Synchronous wait on the request. A failed status or network error lands in the
                // catch below, and the method then returns default(T), which is null for reference
                // types.
                var response = client.GetAsync(url).Result;
                response.EnsureSuccessStatusCode();
                var json = response.Content.ReadAsStringAsync().Result;
                return ResponseHandler(json);
            }
            catch (Exception e)
            {
                logger.Error("LoadSettingsFromCloud err. msg " + e.Message);
            }
            return default;
        }

        protected abstract T ResponseHandler(string json);

        protected virtual T DeserializeResponse<U>(string json) where U:class,T
        {
            var res = JsonConvert.DeserializeObject<ConfigProvider.ShopResponse<U>>(json, this.jsonSerializerSettings);
            // A failed envelope is only logged; Data is still returned to the caller.
            if (!res.Success)
            {
                logger.Error("load clould setting err happend." + GetErrors(res.Errors));
            }
            return res.Data;
        }

        /// <summary>
        /// Joins each error's description with commas, e.g. errors "a" and "b" give "a,b"; a null
        /// list gives an empty string.
        /// </summary>
        private string GetErrors(List<ConfigProvider.ShopResponseError> errors)
        {
            if (errors != null)
                return string.Join(",", errors.Select(p => p.description).ToArray());
            return string.Empty;
        }
        /// <summary>
        /// Counts SaveSettings calls since the current post began: 0 means idle, 1 means one post
        /// is running, and more means newer settings are waiting in tempSettings.
        /// </summary>
        long saving;
        public void SaveSettings(T settings)
        {
            if (settings == null)
                return;
            // While the user service is not ready, saves are dropped, not queued.
            if (!this.userService.IsReady)
                return;
            // While a post is running, only the newest settings are kept; earlier pending ones are
            // overwritten. They are stored before the counter moves, so a post that ends in
            // between re-posts these and not older ones.
            this.tempSettings = settings;
            // Only the call that moves the counter from 0 to 1 starts a post. For example, three
            // calls during one post raise it to 4 and return here, leaving only the last call's
            // settings in tempSettings.
            if (Interlocked.Increment(ref this.saving) > 1)
            {
                return;
            }
            // The first post sends the settings argument of the call that started it. Later calls
            // reach the server only through the re-post at the end.
            Task.Run(() =>
            {
                var url = this.url;
                HttpClient client = httpClientFactory.CreateClient();
                var token = this.userService.User?.Token;
                client.SetBearerToken(token);
                if (settings != null)
                {
                    try
                    {
                        var json = JsonConvert.SerializeObject(settings, this.jsonSerializerSettings);
                        var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
                        var content = new StreamContent(ms, (int)ms.Length);
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        var response = client.PostAsync(url, content).Result;
                        response.EnsureSuccessStatusCode();
                        json = response.Content.ReadAsStringAsync().Result;
                        var res = JsonConvert.DeserializeObject<ConfigProvider.ShopResponse<object>>(json, this.jsonSerializerSettings);
                        // A success status with a failed envelope is turned into an exception, so
                        // it is logged with the joined error descriptions.
                        if (!res.Success)
                        {
                            throw new Exception(GetErrors(res.Errors));
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("save setting err.msg " + e.Message);
                    }
                }
                // Resets the counter to 0 and, if any call arrived during the post, saves
                // tempSettings once more. That call moves the counter from 0 to 1 and starts its
                // own task, and this repeats until no call arrives mid-post.
                if (Interlocked.Exchange(ref this.saving, 0) > 1)
                {
                    this.SaveSettings(this.tempSettings);
                }
            });

        }

        T tempSettings;


        /// <summary>
        /// Delegates to LoadSettingsFromCloud, so it blocks the caller the same way.
        /// </summary>
        public T LoadSettings()
        {
            return this.LoadSettingsFromCloud();
        }
    }
}
