using System;
using System.Collections.Generic;
using System.Linq;

namespace Calabash.Common
{
    /// <summary>
    /// The program's arguments shaped "key=value" (as in the helpers): exactly two non-empty parts
    /// around '='; a repeated key keeps the last value.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class AppCommandLineArgs : Dictionary<string, string>, IAppCommandLineArgs
    {
        public AppCommandLineArgs() : this(Environment.GetCommandLineArgs())
        {
        }

        internal AppCommandLineArgs(string[] args)
        {
            foreach (var p in args.Select(p => p.Split('=', StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length == 2))
                this[p[0]] = p[1];
        }
    }
}
