/*
 * A derived class names an assembly, and that assembly's version is read once, at construction.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Calabash.Common
{
    public interface IVersionProvider
    {
        Version CoreFileVersion { get; }
    }

    /// <summary>
    /// The file version of the named assembly (its AssemblyFileVersion, else its own version).
    /// </summary>
    public abstract class VersionProvider : IVersionProvider
    {
        protected VersionProvider(string assemblyName)
        {
            // An assembly already loaded in the domain is preferred; otherwise it is loaded by
            // name, which throws when it cannot be found.
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.GetName().Name == assemblyName)
                ?? Assembly.Load(assemblyName);
            var fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            CoreFileVersion = fileVersion != null ? Version.Parse(fileVersion) : assembly.GetName().Version;
        }

        public Version CoreFileVersion { get; }
    }
}
