using System;
using System.Threading;
using System.Threading.Tasks;

namespace TelsaLio
{
    /// <summary>
    /// Runs queued functions one at a time, in the order queued, on the thread pool rather than on
    /// the caller's thread.
    /// </summary>
    public class ActionQueue<T>
    {
        private readonly object mLock = new object();
        private Task mLast = Task.CompletedTask;

        public void Queue(Func<T> action)
        {
            lock (mLock)
            {
                // Each function waits for the one before it, whether that one finished or threw.
                mLast = mLast.ContinueWith(_ => action(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }
    }
}
