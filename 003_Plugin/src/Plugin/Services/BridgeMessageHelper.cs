using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Abstract.Services;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.Services
{
    /// <summary>
    /// Reads the bridge's JSON messages: {"cmd": name, "data": body}. A registration carries
    /// plugin_id, role, client_id and, for a browser source, source_id.
    /// </summary>
    internal static class BridgeMessageHelper
    {
        /// <summary>
        /// False for text that is not a JSON object or has no "cmd"; the package keeps the whole
        /// object.
        /// </summary>
        internal static bool TryGetPackage(string json, out Package package)
        {
            package = null;
            try
            {
                var obj = JsonConvert.DeserializeObject<JToken>(json) as JObject;
                var cmd = obj?["cmd"]?.Type == JTokenType.String ? obj["cmd"].Value<string>() : null;
                if (cmd == null)
                {
                    return false;
                }
                package = new Package(cmd, obj);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// The registration in "data", or in the message itself when it has no "data" object.
        /// </summary>
        internal static IRegister ConvertToWho(Package package)
        {
            return ConvertToRegister(package.Value["data"] as JObject ?? package.Value);
        }

        internal static IEnumerable<IRegister> ConvertToRegistList(Package package)
        {
            return ConvertToRegistList(package.Value);
        }

        /// <summary>
        /// The registrations in the "data" array; none when it is missing.
        /// </summary>
        internal static IEnumerable<IRegister> ConvertToRegistList(JObject obj)
        {
            return (obj?["data"] as JArray)?.OfType<JObject>().Select(ConvertToRegister).ToList() ?? new List<IRegister>();
        }

        private static IRegister ConvertToRegister(JObject item)
        {
            string Get(string name) => item[name]?.ToString();
            var sourceId = Get("source_id");
            return sourceId == null
                ? new Register(Get("plugin_id"), Get("role"), Get("client_id"))
                : new SourceRegister(Get("plugin_id"), Get("role"), Get("client_id"), sourceId);
        }
    }
}
