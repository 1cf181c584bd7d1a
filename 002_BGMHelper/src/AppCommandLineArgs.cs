using System;
using System.Collections.Generic;
using System.Linq;

namespace BGMHelper
{
    /// <summary>
    /// Collects arguments shaped "key=value"; anything else, including values with a second '=', is
    /// skipped.
    /// </summary>
    public class AppCommandLineArgs: Dictionary<string, string>
    {
        public AppCommandLineArgs()
        {
            Environment.GetCommandLineArgs()
                .Select(p => p.Split('=', StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length == 2).ToList().ForEach(p =>
            {
                var key = p[0];
                var value = p[1];
                // A repeated key keeps the last value.
                if (!TryAdd(key, value))
                    this[key] = value;
            });
        }
    }
}
