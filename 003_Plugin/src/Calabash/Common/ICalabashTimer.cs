/*
 * A timer contract with a settable interval whose Tick passes a CancellationToken.
 */
using System;
using System.Threading;

namespace Calabash.Common
{
    public interface ICalabashTimer
    {
        TimeSpan Interval { get; set; }
        event EventHandler<CancellationToken> Tick;
        void Start();
        void Stop();
    }
}
