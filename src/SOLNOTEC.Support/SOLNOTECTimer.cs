using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public delegate void SOLNOTECAnalogChanged(ushort analog);

    /// <summary>
    /// runs action after seconds, again every seconds when repeat, and at once too when start
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Timer _timer;

        public SOLNOTECTimer(Action action, double seconds, bool repeat, bool start = false)
        {
            TimeSpan period = TimeSpan.FromSeconds(seconds);
            // Runs on the thread pool. With 5 seconds, repeat and start it runs at 0, 5 and 10 s;
            // without repeat it fires once.
            _timer = new Timer(_ => action(), null, start ? TimeSpan.Zero : period, repeat ? period : Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
