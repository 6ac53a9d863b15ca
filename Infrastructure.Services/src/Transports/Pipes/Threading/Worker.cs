/*
 * Runs an action on a new background thread, then raises Error with the exception if it threw,
 * otherwise Succeeded, on that thread.
 */
using System;
using System.Threading;

namespace Infrastructure.Services.Transports.Pipes.Threading
{
    /// <summary>Runs one piece of work on a background thread and says how it ended.</summary>
    internal class Worker
    {
        public event WorkerSucceededEventHandler Succeeded;

        public event WorkerExceptionEventHandler Error;

        public void DoWork(Action action)
        {
            new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    Error?.Invoke(exception);
                    // Returning here keeps Succeeded from firing after a failure, so a listener
                    // gets one outcome.
                    return;
                }
                Succeeded?.Invoke();
            }) { IsBackground = true }.Start();
        }
    }
}
