using System;

namespace Calabash.Common
{
    /// <summary>
    /// In-process publish/subscribe by the message's type; handlers run on the publisher's thread,
    /// in the order of their priority.
    /// </summary>
    public interface IMessageBus
    {
        void Subscre<T>(Action<T> handler, int priority);
        void Publish<T>(T message);
    }
}
