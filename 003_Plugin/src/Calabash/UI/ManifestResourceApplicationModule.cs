/*
 * Paths are built from module_root, which is root/moduleId/, plus the styles or views folder.
 * Style dictionaries come from ManifestResourceDictionariesProvider.Dictionaries and are cached on
 * first read, while views are loaded with Application.LoadComponent from a pack URI.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Calabash.UI.Common;

namespace Calabash.UI
{
    /// <summary>
    /// A module whose styles ("root/moduleId/styles/*") and views ("root/moduleId/views/name")
    /// are the assembly's WPF resources.
    /// </summary>
    public class ManifestResourceApplicationModule : IResourceDictionaryProvider, IUIElementFactory
    {
        private readonly Assembly assembly;
        private readonly string module_root;
        private readonly string views;
        private readonly string styles;
        private List<ResourceDictionary> resources;

        public ManifestResourceApplicationModule(Assembly assembly, string moduleId, string root, string styles, string views)
        {
            this.assembly = assembly;
            this.views = views;
            this.styles = styles;
            module_root = root + "/" + moduleId + "/";
        }

        /// <summary>
        /// The list is built on the first read and kept, so resources are looked up only once.
        /// </summary>
        public IEnumerable<ResourceDictionary> Resources =>
            resources ?? (resources = ManifestResourceDictionariesProvider.Dictionaries(assembly, module_root + styles + "/").ToList());

        public FrameworkElement CreateUIElement(string resourceName)
        {
            // The path is lowercased to match the compiled WPF resource names, which are stored in
            // lower case: root App, module Main, views Views and name Home.xaml give
            // app/main/views/home.xaml.
            var uri = ManifestResourceDictionariesProvider.PackUri(assembly, (module_root + views + "/" + resourceName).ToLowerInvariant());
            // The cast throws when the loaded root is not a FrameworkElement.
            return (FrameworkElement)Application.LoadComponent(uri);
        }

        /// <summary>
        /// The raw stream of the module's resource "root/moduleId/resourceName".
        /// </summary>
        public Stream GetStream(string resourceName)
        {
            // The same lowercased path, without the views folder, so any file under the module
            // root can be read.
            var uri = ManifestResourceDictionariesProvider.PackUri(assembly, (module_root + resourceName).ToLowerInvariant());
            return Application.GetResourceStream(uri)?.Stream;
        }
    }
}
