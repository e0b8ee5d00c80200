// Replacement for the SmartThreadPool library (Amib.Threading), which no package registry
// here serves: this project's own code, written from the calls the service makes.
// The waiting items stay in the private field _workItemsQueue, whose private field
// _workItems enumerates them, each with its private field _state, because
// DiagnosticThreadPoolManager reads them by reflection to save the queue at stop.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Amib.Threading
{
    /// <summary>
    /// Runs queued work items on up to a maximum number of threads, highest priority first
    ///
    /// (first in, first out within a priority). A worker that waits longer than the idle
    /// timeout for work ends.
    /// </summary>
    public class SmartThreadPool
    {
        private class WorkItem
        {
            internal WorkItemCallback _callback;
            internal object _state;
            internal WorkItemPriority _priority;
        }

        private class WorkItemsQueue
        {
            internal readonly List<WorkItem> _workItems = new List<WorkItem>();
            internal void Enqueue(WorkItem item)
            {
                int index = _workItems.FindIndex(w => w._priority < item._priority);
                _workItems.Insert(index < 0 ? _workItems.Count : index, item);
            }

            internal WorkItem Dequeue()
            {
                WorkItem item = _workItems[0];
                _workItems.RemoveAt(0);
                return item;
            }
        }

        private readonly WorkItemsQueue _workItemsQueue = new WorkItemsQueue();
        private readonly int myIdleTimeoutMs;
        private readonly int myMaxWorkerThreads;
        private int myWorkerThreads;
        private int myIdleThreads;

        public SmartThreadPool(int idleTimeoutMs, int maxWorkerThreads)
        {
            myIdleTimeoutMs = idleTimeoutMs;
            myMaxWorkerThreads = maxWorkerThreads;
        }

        public string Name { get; set; }

        public void QueueWorkItem(WorkItemCallback callback, object state, WorkItemPriority priority)
        {
            lock (_workItemsQueue)
            {
                _workItemsQueue.Enqueue(new WorkItem { _callback = callback, _state = state, _priority = priority });
                if (myIdleThreads > 0)
                {
                    Monitor.Pulse(_workItemsQueue);
                }
                else if (myWorkerThreads < myMaxWorkerThreads)
                {
                    myWorkerThreads++;
                    new Thread(Work) { IsBackground = true, Name = Name }.Start();
                }
            }
        }

        private void Work()
        {
            while (true)
            {
                WorkItem item;
                lock (_workItemsQueue)
                {
                    while (_workItemsQueue._workItems.Count == 0)
                    {
                        myIdleThreads++;
                        bool signalled = Monitor.Wait(_workItemsQueue, myIdleTimeoutMs);
                        myIdleThreads--;
                        if (!signalled && _workItemsQueue._workItems.Count == 0)
                        {
                            myWorkerThreads--;
                            return;
                        }
                    }
                    item = _workItemsQueue.Dequeue();
                }
                try
                {
                    item._callback(item._state);
                }
                catch (Exception)
                {
                    // A failing work item does not end the worker; the callers log their own errors.
                }
            }
        }
    }
}
