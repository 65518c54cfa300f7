namespace SOLNOTEC.Support
{
    using System;
    using System.Threading;

    /// <summary>
    /// Calls onTimedout every interval, backing off after failures.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        /// <summary>
        /// Longest wait in seconds, as SOLNOTECBaseDevice's pollingMax.
        /// </summary>
        private const int maxSeconds = 300;

        /// <summary>
        /// Logs console messages.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Logs exceptions.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Called at each interval.
        /// </summary>
        public Action onTimedout;

        /// <summary>
        /// Lock guarding the timer.
        /// </summary>
        private readonly object lockAccess = new object();

        /// <summary>
        /// Timer of the next call.
        /// </summary>
        private Timer timer;

        /// <summary>
        /// Interval given to Start.
        /// </summary>
        private int startSeconds;

        /// <summary>
        /// Current wait in seconds.
        /// </summary>
        private int seconds;

        /// <summary>
        /// Starts calling onTimedout every interval until Dispose.
        /// </summary>
        /// <param name="seconds">interval in seconds.</param>
        public void Start(int seconds)
        {
            onConsole?.Invoke($"SOLNOTECPolling: Start S:{seconds}");
            lock (lockAccess)
            {
                timer?.Dispose();
                startSeconds = this.seconds = seconds;
                timer = new Timer(elapsed, null, TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// The last call succeeded: wait the Start interval again.
        /// </summary>
        public void Succeeded() => seconds = startSeconds;

        /// <summary>
        /// The last call failed: double the next wait, up to the longest.
        /// </summary>
        public void Failed() => seconds = Math.Min(seconds * 2, maxSeconds);

        /// <summary>
        /// Stops calling.
        /// </summary>
        public void Dispose()
        {
            lock (lockAccess)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// Calls onTimedout, then waits for the next interval.
        /// </summary>
        /// <param name="state">unused.</param>
        private void elapsed(object state)
        {
            try
            {
                onTimedout?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECPolling: onTimedout", ex);
            }

            lock (lockAccess)
            {
                timer?.Change(TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
            }
        }
    }
}
