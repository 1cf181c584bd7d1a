/*
 * Reads and writes whole JSON files asynchronously with Json.NET, passing the caller's settings
 * through unchanged.
 */
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.Abstract;

namespace Calabash.Common
{
    /// <summary>
    /// Objects as JSON files, through Json.NET with the caller's settings.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class SerializableService : ISerializableService
    {
        public async Task<U> Load<U>(string filePath, JsonSerializerSettings settings)
        {
            // The whole file is read into a string before it is deserialized; a missing file makes
            // the read throw.
            return JsonConvert.DeserializeObject<U>(await File.ReadAllTextAsync(filePath), settings);
        }

        public Task Save<T>(T obj, string filePath, JsonSerializerSettings settings)
        {
            // WriteAllTextAsync creates the file or replaces its whole content.
            return File.WriteAllTextAsync(filePath, JsonConvert.SerializeObject(obj, settings));
        }
    }
}
