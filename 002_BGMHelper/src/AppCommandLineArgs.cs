/*
 * Splits each command-line argument on '=' into a key and value, keeping only those with exactly
 * two non-empty parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BGMHelper
{
    public class AppCommandLineArgs: Dictionary<string, string>
    {
        public AppCommandLineArgs()
        {
            // "--parent-process-id=1234" is kept, while "a=" and "a=b=c" are dropped; a repeated
            // key keeps its last value.
            Environment.GetCommandLineArgs()
                .Select(p => p.Split('=', StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length == 2).ToList().ForEach(p => this[p[0]] = p[1]);
        }
    }
}
