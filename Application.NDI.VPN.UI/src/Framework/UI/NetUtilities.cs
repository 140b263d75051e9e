using System;
using System.Threading;

namespace Framework.UI
{
    public static class NetUtilities
    {
        private static SynchronizationContext? _uiContext;
        private static Thread? _uiThread;

        /// <summary>
        /// The first thread that calls this with a synchronization context, a UI thread, is taken
        /// as the UI thread.
        /// </summary>
        internal static void RememberUIThread()
        {
            if (_uiContext == null && SynchronizationContext.Current != null)
            {
                _uiThread = Thread.CurrentThread;
                _uiContext = SynchronizationContext.Current;
            }
        }

        /// <summary>
        /// Runs the action on the UI thread and waits for it. Without a UI thread, or on it, the
        /// action runs at once.
        /// </summary>
        public static void InvokeIfNecessary(Action action)
        {
            var context = _uiContext;
            if (context == null || Thread.CurrentThread == _uiThread)
            {
                action();
                return;
            }

            context.Send(_ => action(), null);
        }
    }
}
