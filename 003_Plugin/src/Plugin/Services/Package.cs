/*
 * Immutable pairing of a command name with its JSON object payload, both set once in the
 * constructor.
 */
using Calabash.Common.Billboards;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Plugin.Abstract;
using Plugin.Abstract.Services;
using Plugin.Common;

namespace Plugin.Services
{
    class Package
    {

        public Package(string command, JObject data)
        {
            this.Command = command;
            this.Value = data;
        }

        internal string Command { get; }

        internal JObject Value { get; }
    }
}
