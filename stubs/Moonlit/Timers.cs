// Stand-in for the outside Moonlit library, which no package registry serves: only what this project calls.
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Moonlit.Timers
{
    public class ConcurrentTimerElapsedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Raises Elapsed every Interval milliseconds, one tick at a time: the next waits until the
    /// handler has returned. An exception that escapes a handler is logged and the timer goes on.
    /// After Stop no further tick starts.
    /// </summary>
    public class ConcurrentTimer
    {
        private readonly ILogger _logger;
        private volatile bool _stopped;

        public ConcurrentTimer(ILogger logger, int interval)
        {
            _logger = logger;
            Interval = interval;
        }

        public int Interval { get; set; }

        public event EventHandler<ConcurrentTimerElapsedEventArgs> Elapsed;

        public void Start()
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(Interval);
                    if (_stopped)
                    {
                        return;
                    }
                    try
                    {
                        Elapsed?.Invoke(this, new ConcurrentTimerElapsedEventArgs());
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "timer tick failed");
                    }
                }
            });
        }

        public void Stop()
        {
            _stopped = true;
        }
    }
}
