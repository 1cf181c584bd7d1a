/*
 * Holds an on/off flag together with a value of any type. Both sit in JSON-mapped protected fields
 * and can be read only through the explicit IEnableWithVauleSetting<T> members, so only code
 * holding the interface type sees them.
 */
using Newtonsoft.Json;
using Plugin.Abstract.Setting;
using System.Text.Json.Serialization;

namespace Plugin.Services.DTO
{
    public class EnableWithVauleSetting<T> : IEnableWithVauleSetting<T>
    {
        protected EnableWithVauleSetting()
        {
        }
        public EnableWithVauleSetting(bool isEnabled, T value)
        {
            IsEnabled = isEnabled;
            Value = value;
        }
        [JsonProperty("IsEnabled")]
        protected bool IsEnabled;
        [JsonProperty("Value")]
        protected T Value;

        bool IEnableWithVauleSetting<T>.IsEnabled => IsEnabled;

        T IEnableWithVauleSetting<T>.Value => Value;
    }
}
