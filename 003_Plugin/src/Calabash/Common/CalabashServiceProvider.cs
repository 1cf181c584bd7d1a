/*
 * Resolves services from the Autofac lifetime scope it is given, returning default instead of
 * throwing when a type or key has no registration; GetServices asks Autofac for its implicit
 * collection, which is empty when nothing is registered.
 */
using System.Collections.Generic;
using Autofac;

namespace Calabash.Common
{
    [Inject(LifetimeType.Singleton)]
    internal class CalabashServiceProvider : ICalabashServiceProvider
    {
        private readonly ILifetimeScope scope;

        public CalabashServiceProvider(ILifetimeScope scope)
        {
            this.scope = scope;
        }

        public T GetService<T>()
        {
            return scope.TryResolve(typeof(T), out var service) ? (T)service : default;
        }

        public T GetService<T>(string key)
        {
            return scope.TryResolveKeyed(key, typeof(T), out var service) ? (T)service : default;
        }

        public IEnumerable<T> GetServices<T>()
        {
            return scope.Resolve<IEnumerable<T>>();
        }
    }
}
