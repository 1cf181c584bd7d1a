/*
 * Raises Tick again and again on a background task, waiting Interval after each handler returns,
 * until Stop cancels the loop. Start and Stop can be repeated.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Calabash.Common
{
    public class CalabashTimer : ICalabashTimer
    {
        private Task work;
        private TimeSpan interval;
        public TimeSpan Interval { get => interval; set => interval = value; }
        public event EventHandler<CancellationToken> Tick;
        private CancellationTokenSource cancellationTokenSource;

        public CalabashTimer(TimeSpan interval)
        {
            this.interval = interval;
        }
        public void Start()
        {
            // A second Start while the timer is running does nothing.
            if (work != null) return;
            cancellationTokenSource = new CancellationTokenSource();
            work = Task.Run(WorkHandler, cancellationTokenSource.Token);
        }

        public void Stop()
        {
            if (work == null) return;

            cancellationTokenSource.Cancel();
            try
            {
                // A cancel before the work starts is expected; a Tick handler's exception is
                // thrown to the caller.
                work.Wait();
            }
            catch (AggregateException) when (work.IsCanceled)
            {
            }
            finally
            {
                cancellationTokenSource.Dispose();
                // Clearing work lets a later Start create a fresh token and task.
                work = null;
            }
        }

        /// <summary>
        /// Ticks are spaced by the handler's run time plus the interval: a 1 s interval with a 300
        /// ms handler fires about every 1.3 s. A handler exception ends the loop, and a cancelled
        /// delay ends it through the catch.
        /// </summary>
        private void WorkHandler()
        {
            while (true)
            {
                if (cancellationTokenSource.IsCancellationRequested) break;
                Tick?.Invoke(this, cancellationTokenSource.Token);
                
                try
                {
                    Task.Delay(interval, cancellationTokenSource.Token).Wait();
                }
                catch (Exception)
                {
                    break;
                }
            }
        }
    }
}
