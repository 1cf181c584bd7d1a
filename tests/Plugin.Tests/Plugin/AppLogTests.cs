/*
 * Checks that two lines given to the dispatcher before Start, one through Publish and one queued
 * as a DefaultLogContent, come out through OnLog in that order once Start runs, typed "app.log"
 * and ending with their text.
 */
using Plugin.Abstract.Services;
using Plugin.Services;
using System.Collections.Concurrent;
using Xunit;

namespace Plugin.Tests.PluginServices
{
    public class AppLogTests
    {
        [Fact]
        public void PublishedLinesReachTheLogInOrder()
        {
            var dispatcher = new AppLogDispatcher(new Fakes());
            var lines = new BlockingCollection<IAppLogMessage>();
            dispatcher.OnLog += (s, e) => lines.Add(e);
            dispatcher.Publish("one");
            dispatcher.EnqueueMessage(new DefaultLogContent("two"));
            dispatcher.Start();

            // Each take waits up to 10 seconds, so the lines may arrive after Start returns and
            // the test still sees them.
            Assert.True(lines.TryTake(out var first, 10000));
            Assert.True(lines.TryTake(out var second, 10000));
            var log = Assert.IsAssignableFrom<IAppLog4View>(first);
            Assert.Equal("app.log", log.Type);
            Assert.EndsWith(" one", log.ToViewString());
            Assert.EndsWith(" two", ((IAppLog4View)second).ToViewString());
        }
    }
}
