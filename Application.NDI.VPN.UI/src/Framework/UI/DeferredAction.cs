using System;
using System.Threading;

namespace Framework.UI
{
    /// <summary>
    /// Runs an action once after a wait. Each Defer starts the wait again, so only the last of a
    /// quick series of calls runs it.
    /// </summary>
    public class DeferredAction
    {
        private readonly Timer _timer;

        private DeferredAction(Action action)
        {
            _timer = new Timer(_ => action(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Called on the UI thread, this also remembers that thread for NetUtilities.
        /// </summary>
        public static DeferredAction Create(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            NetUtilities.RememberUIThread();
            return new DeferredAction(action);
        }

        public void Defer(TimeSpan delay)
        {
            _timer.Change(delay, Timeout.InfiniteTimeSpan);
        }
    }
}
