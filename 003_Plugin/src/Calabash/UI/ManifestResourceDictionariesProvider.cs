/*
 * ResourceNames lists every entry of the assembly's embedded .resources files. Dictionaries keeps
 * the entries under a prefix that end in .baml, sorts them by name and turns each one into a
 * ResourceDictionary with a pack URI. The provider joins the results for all its assemblies, in
 * the order they were given, and caches the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;
using Calabash.UI.Common;

namespace Calabash.UI
{
    /// <summary>
    /// The style dictionaries "root/styles/*" of the given assemblies' WPF resources.
    /// </summary>
    public class ManifestResourceDictionariesProvider : IResourceDictionaryProvider
    {
        private readonly Assembly[] assemblies;
        private readonly string prefix;
        private List<ResourceDictionary> resources;

        public ManifestResourceDictionariesProvider(Assembly[] assemblies, string root, string styles)
        {
            this.assemblies = assemblies;
            // For root app and styles styles the prefix is app/styles/, which matches a name such
            // as app/styles/colors.baml.
            prefix = root + "/" + styles + "/";
        }

        public IEnumerable<ResourceDictionary> Resources =>
            resources ?? (resources = assemblies.SelectMany(p => Dictionaries(p, prefix)).ToList());

        internal static IEnumerable<ResourceDictionary> Dictionaries(Assembly assembly, string prefix)
        {
            // Sorting by name gives a repeatable order, such as a.baml before b.baml.
            return ResourceNames(assembly).Where(p => p.StartsWith(prefix) && p.EndsWith(".baml")).OrderBy(p => p)
                .Select(p => new ResourceDictionary { Source = PackUri(assembly, p) });
        }

        internal static Uri PackUri(Assembly assembly, string path)
        {
            // A relative pack URI: assembly MyModule and path app/styles/x.baml give
            // /MyModule;component/app/styles/x.baml.
            return new Uri("/" + assembly.GetName().Name + ";component/" + path, UriKind.Relative);
        }

        /// <summary>
        /// The names in the assembly's .resources, read as ThemeDictionariesProvider reads them.
        /// </summary>
        internal static List<string> ResourceNames(Assembly assembly)
        {
            var names = new List<string>();
            foreach (var resource_name in assembly.GetManifestResourceNames())
            {
                // A resource held in another assembly has no stream in this one, so it is skipped.
                if (assembly.GetManifestResourceInfo(resource_name).ResourceLocation == ResourceLocation.ContainedInAnotherAssembly) continue;
                try
                {
                    // ResourceReader reads only the binary .resources format; any other embedded
                    // file makes it throw, and the catch passes over that file.
                    using (var reader = new ResourceReader(assembly.GetManifestResourceStream(resource_name)))
                    {
                        // Only the keys are collected; in WPF's compiled resources these are the
                        // relative paths of the .baml files and other content.
                        foreach (DictionaryEntry item in reader) names.Add(item.Key.ToString());
                    }
                }
                catch { }
            }
            return names;
        }
    }
}
