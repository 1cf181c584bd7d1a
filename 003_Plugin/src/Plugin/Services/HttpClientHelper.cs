/*
 * Wraps one HttpClient, created at construction and reused for every call, in two GET helpers. One
 * returns the body as a string and the other deserializes it with Json.NET. Both throw on a
 * non-success status, so callers such as ChangelogViewerService catch errors themselves.
 */
using Calabash.Common;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;

namespace Plugin.Services
{
    [Inject(LifetimeType.Singleton)]
    public class HttpClientHelper
    {
        private readonly ILogger logger;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly HttpClient client;
        public HttpClientHelper(ILoggerProvider loggerProvider, IHttpClientFactory httpClientFactory)
        {
            this.logger = loggerProvider.GetLogger(nameof(HttpClientHelper));
            this.httpClientFactory = httpClientFactory;
            client = httpClientFactory.CreateClient();
        }

        public async Task<T> Get<T>(string url,JsonSerializerSettings jsonSerializerSettings = null)
        {
            var response = await client.GetAsync(url);
            response.EnsureSuccessStatusCode();
            // Null serializer settings mean Json.NET's defaults are used.
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(),jsonSerializerSettings);
        }

        public async Task<string> Get(string url)
        {
            var response = await client.GetAsync(url);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
    }
}
