using System.Collections.Generic;

namespace Calabash.Common
{
    public interface ICalabashServiceProvider
    {
        /// <summary>null when nothing is registered for T.</summary>
        T GetService<T>();
        /// <summary>The registration of T under key; null when there is none.</summary>
        T GetService<T>(string key);
        IEnumerable<T> GetServices<T>();
    }
}
