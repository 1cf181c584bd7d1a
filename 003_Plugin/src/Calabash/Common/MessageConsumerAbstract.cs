using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Calabash.Common
{
    /// <summary>
    /// A queue with one worker: once Start has run, the messages are handed to ConsumerHandler one
    /// at a time, in the order they were enqueued. A handler's exception is logged and the worker
    /// goes on.
    /// </summary>
    public abstract class MessageConsumerAbstract<T>
    {
        protected ILogger logger;
        private readonly BlockingCollection<T> queue = new BlockingCollection<T>();
        private Task worker;

        protected MessageConsumerAbstract(ILogger logger)
        {
            this.logger = logger;
        }

        public abstract void ConsumerHandler(T data);

        public void EnqueueMessage(T data)
        {
            queue.Add(data);
        }

        public void Start()
        {
            lock (queue)
            {
                if (worker != null) return;
                worker = Task.Factory.StartNew(Work, TaskCreationOptions.LongRunning);
            }
        }

        private void Work()
        {
            foreach (var data in queue.GetConsumingEnumerable())
            {
                try
                {
                    ConsumerHandler(data);
                }
                catch (Exception ex)
                {
                    logger?.Error(ex.ToString());
                }
            }
        }
    }
}
