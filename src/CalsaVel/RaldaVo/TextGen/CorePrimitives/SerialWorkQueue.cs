using System;
using System.Collections.Generic;
using System.Threading;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    /// <summary>
    /// Runs work items one at a time, in the order they were queued, on one background thread of
    /// its own (started with the first item). Each item is a work delegate, a cancel delegate and
    /// the arguments both take. An item that runs gets its work delegate called; an item that is
    /// dropped before it runs (replaced by a newer one, or still waiting at ShutDown) gets its
    /// cancel delegate called instead, so that whatever the arguments hold can be released. One
    /// of the two is called for every item, exactly once.
    /// </summary>
    public class SerialWorkQueue
    {
        private sealed class WorkItem
        {
            public readonly string Key;
            public readonly Delegate Work;
            public readonly Delegate Cancel;
            public readonly object[] Args;

            public WorkItem(string key, Delegate work, Delegate cancel, object[] args)
            {
                Key = key;
                Work = work;
                Cancel = cancel;
                Args = args;
            }
        }

        private readonly object sync = new object();
        private readonly LinkedList<WorkItem> pending = new LinkedList<WorkItem>();
        private Thread thread;
        private bool shutDown;

        public SerialWorkQueue()
        {
        }

        /// <summary>
        /// Queues an item behind those already waiting. With replacePending, any waiting items
        /// with the same key are dropped first (their cancel delegates are called, on this
        /// thread): only the newest of them is still worth doing, as with a render of a document
        /// that has changed again. An item already running is never interrupted. After ShutDown
        /// the item is dropped at once. Exceptions thrown by either delegate are swallowed: the
        /// queue has nobody to report them to, and one failed item must not stop the next.
        /// </summary>
        public void QueueWorkItem(string key, bool replacePending, Delegate work, Delegate cancel, params object[] args)
        {
            if (work == null)
            {
                throw new ArgumentNullException("work");
            }

            WorkItem item = new WorkItem(key, work, cancel, args);
            List<WorkItem> dropped = new List<WorkItem>();

            lock (sync)
            {
                if (shutDown)
                {
                    dropped.Add(item);
                }
                else
                {
                    if (replacePending)
                    {
                        LinkedListNode<WorkItem> node = pending.First;
                        while (node != null)
                        {
                            LinkedListNode<WorkItem> next = node.Next;
                            if (string.Equals(node.Value.Key, key, StringComparison.Ordinal))
                            {
                                dropped.Add(node.Value);
                                pending.Remove(node);
                            }
                            node = next;
                        }
                    }

                    pending.AddLast(item);

                    if (thread == null)
                    {
                        thread = new Thread(Run);
                        thread.IsBackground = true;
                        thread.Name = "SerialWorkQueue";
                        thread.Start();
                    }
                    Monitor.PulseAll(sync);
                }
            }

            CancelAll(dropped);
        }

        /// <summary>
        /// Drops the waiting items (calling their cancel delegates) and lets the thread end once
        /// the item it is running, if any, returns. It does not wait for that item: the item may
        /// itself be waiting for the calling (UI) thread. Later items are dropped at once.
        /// </summary>
        public void ShutDown()
        {
            List<WorkItem> dropped;
            lock (sync)
            {
                shutDown = true;
                dropped = new List<WorkItem>(pending);
                pending.Clear();
                Monitor.PulseAll(sync);
            }

            CancelAll(dropped);
        }

        private void Run()
        {
            while (true)
            {
                WorkItem item;
                lock (sync)
                {
                    while (pending.Count == 0 && !shutDown)
                    {
                        Monitor.Wait(sync);
                    }
                    if (shutDown)
                    {
                        return;
                    }
                    item = pending.First.Value;
                    pending.RemoveFirst();
                }

                Call(item.Work, item.Args);
            }
        }

        private static void CancelAll(List<WorkItem> items)
        {
            foreach (WorkItem item in items)
            {
                if (item.Cancel != null)
                {
                    Call(item.Cancel, item.Args);
                }
            }
        }

        private static void Call(Delegate method, object[] args)
        {
            try
            {
                method.DynamicInvoke(args);
            }
            catch (Exception)
            {
            }
        }
    }
}
