/*
 * Starts the hosted services in the order the container supplies them and stops the started ones
 * in reverse, reporting progress through events and the outcome through the message bus.
 * Initialize returns at once, and the started list is shared between the background start loop and
 * ShutDown, hence the locks around it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calabash.Common.Messages;
using Microsoft.Extensions.Hosting;

namespace Calabash.Common
{
    /// <summary>
    /// The application's components are its hosted services, the web host's among them. Initialize
    /// starts them one after another off the caller's thread, then publishes
    /// ComponetInitializeCompleted, or ComponetInitializeError on the first failure.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class ComponentManger : IComponentManger
    {
        private readonly IHostedService[] components;
        /// <summary>
        /// Only components whose StartAsync completed are added, so ShutDown never stops one that
        /// failed or was never reached.
        /// </summary>
        private readonly List<IHostedService> started = new List<IHostedService>();
        private readonly IMessageBus messageBus;
        private readonly ILogger logger;

        public event Action<int, int> OnProgress;
        public event Action<string> OnMessage;

        public ComponentManger(IEnumerable<IHostedService> components, IMessageBus messageBus, ILoggerProvider loggerProvider)
        {
            this.components = components.ToArray();
            this.messageBus = messageBus;
            logger = loggerProvider.GetLogger(nameof(ComponentManger));
        }

        public void Initialize()
        {
            // Because the loop runs on a thread-pool thread, the OnMessage and OnProgress handlers
            // and the bus handlers for the published messages run there, not on the caller's
            // thread.
            Task.Run(async () =>
            {
                foreach (var component in components)
                {
                    var name = component.GetType().Name;
                    OnMessage?.Invoke("正在启动组件：" + name);
                    try
                    {
                        await component.StartAsync(CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        logger.Error("组件启动失败：" + name + " " + ex);
                        messageBus.Publish(new ComponetInitializeError(name, ex));
                        // Returning ends the loop: later components are not started, and those
                        // started before the failure keep running until ShutDown.
                        return;
                    }
                    lock (started) started.Add(component);
                    // The arguments are (total, completed); with three components the calls are
                    // (3,1), (3,2) and (3,3).
                    OnProgress?.Invoke(components.Length, started.Count);
                }
                logger.Debug("组件启动完成");
                messageBus.Publish(new ComponetInitializeCompleted());
            });
        }

        /// <summary>
        /// Stops the started components, the last started first.
        /// </summary>
        public void ShutDown()
        {
            IHostedService[] list;
            lock (started)
            {
                // Copying and clearing under the lock makes a second ShutDown stop nothing, and
                // lets the stops run outside the lock.
                list = started.AsEnumerable().Reverse().ToArray();
                started.Clear();
            }
            foreach (var component in list)
            {
                try
                {
                    // Each stop is waited for before the next begins; a failure is logged and the
                    // remaining components are still stopped.
                    Task.Run(() => component.StopAsync(CancellationToken.None)).Wait();
                }
                catch (Exception ex)
                {
                    logger.Error("组件停止失败：" + component.GetType().Name + " " + ex);
                }
            }
        }
    }
}
