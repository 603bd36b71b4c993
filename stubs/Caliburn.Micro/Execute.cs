// Replacement for Caliburn.Micro's Execute: runs an action on the UI thread that the program names at its start, inline until then.
using System;
using System.Threading;

namespace Caliburn.Micro
{
    public static class Execute
    {
        private static SynchronizationContext uiContext;
        private static Thread uiThread;

        /// <summary>
        /// Called on the UI thread (the WPF dispatcher's) at the program's start.
        /// </summary>
        public static void InitializeWithDispatcher()
        {
            uiContext = SynchronizationContext.Current;
            uiThread = Thread.CurrentThread;
        }

        public static void OnUIThread(System.Action action)
        {
            if (uiContext == null || Thread.CurrentThread == uiThread)
            {
                action();
                return;
            }
            Exception error = null;
            uiContext.Send(_ =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
            }, null);
            if (error != null)
            {
                throw error;
            }
        }
    }
}
