/*
 * Presents this assembly as a module with both Id and Name set to "main". Resource dictionaries,
 * UI element creation and raw resource streams are all forwarded to one private
 * ManifestResourceApplicationModule instance built over this assembly.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;

namespace bgm.UI
{
    [Inject(LifetimeType.Singleton)]
    class MainModule : ICalabashModule, IResourceDictionaryProvider, IUIElementFactory
    {
        readonly Internal_ManifestResourceApplicationModule instance;
        readonly IResourceDictionaryProvider resourceDictionaryProvider;
        readonly IUIElementFactory ui_elementFactory;
        /// <summary>
        /// Used both as the module's Id and Name and passed to the inner module's constructor.
        /// </summary>
        internal const string moduleId = "main";
        public MainModule(ILoggerProvider loggerProvider)
        {
            instance = new Internal_ManifestResourceApplicationModule(loggerProvider, moduleId);
            // The same instance backs all three interfaces, so resources, UI elements and streams
            // come from one source.
            resourceDictionaryProvider = instance;
            ui_elementFactory = instance;
        }

        public IEnumerable<ResourceDictionary> Resources => resourceDictionaryProvider.Resources;

        public string Id { get { return moduleId; } }

        public string Name { get { return moduleId; } }
        public FrameworkElement CreateUIElement(string resourceName)
        {
            return ui_elementFactory.CreateUIElement(resourceName);
        }

        public Stream GetStream(string resourceName)
        {
            return instance.GetStream(resourceName);
        }

        private class Internal_ManifestResourceApplicationModule : ManifestResourceApplicationModule, IResourceDictionaryProvider, IUIElementFactory
        {
            /// <summary>
            /// The logger provider is accepted but not passed to the base, which receives the
            /// assembly, the module id and the "resource", "styles" and "view" arguments.
            /// </summary>
            internal Internal_ManifestResourceApplicationModule(ILoggerProvider loggerProvider, string moduleId)
                : base(typeof(MainModule).Assembly, moduleId, "resource", "styles", "view")
            {
            }
        }
    }
}
