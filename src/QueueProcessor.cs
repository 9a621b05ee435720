/*
 * Base for background workers that claim and process queued items. A subclass supplies
 * GetWorkItem, ProcessItem and UnlockItemWithoutProcessing, and Run calls them on its own thread.
 * Stop signals the event and joins that thread, and Dispose stops the worker before closing the
 * event.
 */
using System;
using System.Threading;
using Telrino.Common.ExceptionManagement;

namespace Telrino.OnTime.Services
{
    /// <summary>
    /// Polls for work items on a background thread: takes and processes items until none is left,
    /// then sleeps the interval (a stop wakes it).
    /// </summary>
    abstract class QueueProcessor<T> : IDisposable where T : class
    {
        /// <summary>
        /// Seconds between passes, as read by TimeSpan.FromSeconds.
        /// </summary>
        readonly int _sleepInterval;
        readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        Thread _thread;
        /// <summary>
        /// Volatile so the loop sees the write made by Stop without a lock.
        /// </summary>
        volatile bool _stopping;

        protected QueueProcessor(int sleepInterval)
        {
            _sleepInterval = sleepInterval;
        }

        protected abstract T GetWorkItem();
        protected abstract void ProcessItem(T item);
        protected abstract void UnlockItemWithoutProcessing(T item);

        protected virtual void ResetVolatileData()
        {
        }

        public void Start()
        {
            _stopping = false;
            _stopEvent.Reset();
            // A background thread does not keep the process alive if Stop is never called.
            _thread = new Thread(Run) { IsBackground = true, Name = GetType().Name };
            _thread.Start();
        }

        /// <summary>
        /// Asks the loop to stop and waits for it; a second call does nothing.
        /// </summary>
        public void Stop()
        {
            var thread = _thread;
            if (thread == null)
                return;
            _stopping = true;
            _stopEvent.Set();
            // Join has no timeout, so Stop waits for the current ProcessItem to finish.
            thread.Join();
            _thread = null;
        }

        public void Dispose()
        {
            Stop();
            _stopEvent.Close();
        }

        void Run()
        {
            while (!_stopping)
            {
                try
                {
                    ResetVolatileData();
                    T item;
                    while ((item = GetWorkItem()) != null)
                    {
                        if (_stopping)
                        {
                            // GetWorkItem has already claimed the item, so it must be released
                            // here or it stays locked.
                            UnlockItemWithoutProcessing(item);
                            break;
                        }
                        ProcessItem(item);
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends this pass; the loop sleeps and then tries again.
                    ExceptionManager.Publish(ex);
                }
                _stopEvent.WaitOne(TimeSpan.FromSeconds(_sleepInterval));
            }
        }
    }
}
