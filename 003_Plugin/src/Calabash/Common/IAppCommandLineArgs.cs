using System.Collections.Generic;

namespace Calabash.Common
{
    /// <summary>
    /// The program's --key=value arguments.
    /// </summary>
    public interface IAppCommandLineArgs : IReadOnlyDictionary<string, string>
    {
    }
}
