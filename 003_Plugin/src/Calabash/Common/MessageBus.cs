using System;
using System.Collections.Generic;
using System.Linq;

namespace Calabash.Common
{
    /// <summary>
    /// Handlers of a message's type, called on the publisher's thread, the highest priority first;
    /// handlers of equal priority in the order they subscribed.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class MessageBus : IMessageBus
    {
        private readonly Dictionary<Type, List<(int priority, Delegate handler)>> handlers = new Dictionary<Type, List<(int, Delegate)>>();

        public void Subscre<T>(Action<T> handler, int priority)
        {
            lock (handlers)
            {
                if (!handlers.TryGetValue(typeof(T), out var list)) handlers.Add(typeof(T), list = new List<(int, Delegate)>());
                var index = list.FindIndex(p => p.priority < priority);
                list.Insert(index < 0 ? list.Count : index, (priority, handler));
            }
        }

        public void Publish<T>(T message)
        {
            List<(int priority, Delegate handler)> list;
            lock (handlers)
            {
                if (!handlers.TryGetValue(typeof(T), out list)) return;
                list = list.ToList();
            }
            foreach (var item in list) ((Action<T>)item.handler)(message);
        }
    }
}
