/*
 * Publish wraps a string in DefaultLogContent and enqueues it through the MessageConsumerAbstract
 * base. ConsumerHandler, the handler override, raises OnLog with each message it receives.
 */
using Calabash.Common;
using Plugin.Abstract.Services;
using System;

namespace Plugin.Services
{
    [Inject(LifetimeType.Singleton)]
    public class AppLogDispatcher : MessageConsumerAbstract<IAppLogMessage>, IAppLogDispatcher
    {
        public AppLogDispatcher(ILoggerProvider loggerprovider) : base(loggerprovider.GetLogger(nameof(AppLogDispatcher)))
        {
            
        }

        public event EventHandler<IAppLogMessage> OnLog;

        public override void ConsumerHandler(IAppLogMessage data)
        {
           // The sender is null, so subscribers can rely only on the message argument.
           this.OnLog?.Invoke(null,data);
        }

        public void Publish(string message)
        {
            this.EnqueueMessage(new DefaultLogContent(message));
        }
    }
}
