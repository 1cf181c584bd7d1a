/*
 * Resolves a view model by key from the service provider, so each Create call returns whatever
 * IViewModel is registered under that key.
 */
using Autofac;
using Calabash.Common;
using Calabash.UI.Common;

namespace Calabash.UI
{
    [Inject(LifetimeType.Singleton)]
    class ViewModelFactory : IViewModelFactory
    {
        private readonly ICalabashServiceProvider provider;

        public ViewModelFactory(ICalabashServiceProvider provider)
        {
            this.provider = provider;
        }

        IViewModel IViewModelFactory.Create(string key)
        {
            return provider.GetService<IViewModel>(key);
        }
    }
}
