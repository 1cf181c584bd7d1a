/*
 * Base for plugin modules that supply resource dictionaries and create UI elements by resource
 * name. Both are delegated to one nested module built over the manifest resources of
 * ResourceAssembly under the module's Id, created in the constructor.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Plugin.UI
{
  public abstract class AppModule : ICalabashModule, IResourceDictionaryProvider, IUIElementFactory
  {
    public virtual string Id { get; } = "main";

    public virtual string Name { get; } = "插件";

    class Internal_ManifestResourceApplicationModule : ManifestResourceApplicationModule, IResourceDictionaryProvider, IUIElementFactory
    {
      internal Internal_ManifestResourceApplicationModule(ILoggerProvider loggerProvider, Assembly assembly, string moduleId) : base(assembly, moduleId, "resource", "styles", "view")
      {
      }
    }

    internal readonly IResourceDictionaryProvider resourceDictionaryProvider;
    internal readonly IUIElementFactory ui_elementFactory;

    public AppModule(ILoggerProvider loggerProvider)
    {
      // Runs in the base constructor, so overrides of ResourceAssembly and Id are called before a
      // derived constructor's body and must not depend on state it sets.
      var internalModule = new Internal_ManifestResourceApplicationModule(loggerProvider, this.ResourceAssembly, this.Id);
      this.resourceDictionaryProvider = internalModule;
      this.ui_elementFactory = internalModule;
    }

    public virtual Assembly ResourceAssembly { get; }

    public IEnumerable<ResourceDictionary> Resources => resourceDictionaryProvider.Resources;

    public FrameworkElement CreateUIElement(string resourceName) => ui_elementFactory.CreateUIElement(resourceName);
  }
}
