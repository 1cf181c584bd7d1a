/*
 * Maps command names to consumer objects and hands out one shared routed command per name. The
 * constructor pairs each name in a consumer's CommandNames with that consumer, groups the pairs by
 * name and keeps the first consumer for each name. Regist creates and caches a RoutedUICommand per
 * name and binds it at class level on Window. Every window then routes the command's Executed and
 * CanExecute events back here, and the command's Name selects the consumer they are forwarded to.
 */
using Calabash.Common;
using Calabash.UI.Common;
using System.Windows.Input;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Calabash.UI
{
    [Inject(LifetimeType.Singleton)]
    internal class CommandPipeLine : ICommandPipeLine
    {
        readonly IReadOnlyDictionary<string, ICommandConsumer> consumers;
        readonly ConcurrentDictionary<string, RoutedUICommand> commands = new ConcurrentDictionary<string, RoutedUICommand>();

        readonly ILogger logger;

        public CommandPipeLine(IEnumerable<ICommandConsumer> consumers, ILoggerProvider loggerProvider)
        {
            logger = loggerProvider.GetLogger(nameof(CommandPipeLine));

            var dict = new Dictionary<string, ICommandConsumer>();

            // Example: consumer A lists {"Save","Open"} and consumer B lists {"Save"}, giving the
            // groups Save→[A,B] and Open→[A]. Save logs a warning and maps to A, the first in
            // enumeration order.
            consumers.Select(p => p.CommandNames.Select(t => new { consumer = p, commandName = t })).SelectMany(p => p)
                .GroupBy(p => p.commandName).ToList().ForEach(p =>
                {
                    if (p.Count() > 1) logger.Warn($"存在多个命令消费者, CommandName={p.Key}");
                    dict.Add(p.Key, p.First().consumer);
                });

            this.consumers = dict;
        }

        RoutedUICommand Regist(string name)
        {
            // A null or empty name gets no command and no binding.
            if (string.IsNullOrEmpty(name)) return null;

            return commands.GetOrAdd(name, (key) =>
            {
                var cmd = new RoutedUICommand("", key, typeof(System.Windows.Window));

                // A class binding applies to every Window instance, including windows created
                // later, so one registration per cached name covers the whole application.
                CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Window), new CommandBinding(cmd, Exectued, CanExectue));

                return cmd;
            });
        }

        private void CanExectue(object sender, CanExecuteRoutedEventArgs e)
        {
            var name = (e.Command as RoutedUICommand).Name;
            // A name with no consumer is ignored, so the event is left unhandled.
            if (consumers.TryGetValue(name, out var consumer))
            {
                consumer.CanExecute(sender, e);
            }
        }

        private void Exectued(object sender, ExecutedRoutedEventArgs e)
        {
            var name = (e.Command as RoutedUICommand).Name;
            if (consumers.TryGetValue(name, out var consumer))
            {
                consumer.Executed(sender, e);
            }
        }

        RoutedUICommand ICommandPipeLine.Regist(string commandName)
        {
            return Regist(commandName);
        }
    }
}
