/*
 * Newtonsoft.Json mappings for the shop's replies: a success flag, a list of errors, and a typed
 * data payload.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Plugin.Services
{
    /// <summary>
    /// The envelope of the shop's configuration replies.
    /// </summary>
    public class ConfigProvider
    {
        public class ShopResponse<T>
        {
            [JsonProperty("success")]
            public bool Success { get; set; }
            [JsonProperty("errors")]
            public List<ShopResponseError> Errors { get; set; }
            [JsonProperty("data")]
            public T Data { get; set; }
        }

        public class ShopResponseError
        {
            /// <summary>
            /// The lower-case property name is what the JSON error key is bound to.
            /// </summary>
            public string description { get; set; }
        }
    }
}
