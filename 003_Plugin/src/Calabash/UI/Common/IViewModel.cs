using System.Collections.Generic;
using System.Windows;

namespace Calabash.UI.Common
{
    public interface IViewModel
    {
    }

    /// <summary>
    /// A view model that is the DataContext of a window, and is handed that window.
    /// </summary>
    public interface IWindowViewModel : IViewModel
    {
        Window OwnerWindow { set; }
    }

    public interface IViewModelFactory
    {
        IViewModel Create(string key);
    }

    public interface IResourceDictionaryProvider
    {
        IEnumerable<ResourceDictionary> Resources { get; }
    }

    public interface IUIElementFactory
    {
        FrameworkElement CreateUIElement(string resourceName);
    }

    public interface ICalabashModule : IResourceDictionaryProvider, IUIElementFactory
    {
        string Id { get; }
        string Name { get; }
    }
}
