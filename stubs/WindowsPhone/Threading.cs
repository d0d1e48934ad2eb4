/*
 * Stand-in for the Windows Phone 7.1 runtime: the one UI thread. BeginInvoke, DispatcherTimer and
 * Storyboard queue work to it from any thread; the host (the example, the tests) runs the queue
 * with Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        internal static readonly Dispatcher UIThread = new Dispatcher();

        private sealed class Work
        {
            public DateTime Due;
            public long Order;
            public Action Action;
        }

        private readonly List<Work> queue = new List<Work>();
        private long order;

        public void BeginInvoke(Action a) { Schedule(TimeSpan.Zero, a); }

        internal object Schedule(TimeSpan delay, Action action)
        {
            lock (queue)
            {
                Work work = new Work { Due = DateTime.UtcNow + delay, Order = order++, Action = action };
                queue.Add(work);
                Monitor.PulseAll(queue);
                return work;
            }
        }

        internal void Cancel(object work)
        {
            lock (queue) queue.Remove((Work)work);
        }

        /// <summary>
        /// Host side: runs the queued work as it falls due, on the calling thread, until done
        /// holds or timeout has passed; tells whether done holds.
        /// </summary>
        public bool Run(Func<bool> done, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (!done())
            {
                Work next;
                lock (queue)
                {
                    DateTime now = DateTime.UtcNow;
                    if (now >= end) return false;
                    next = queue.OrderBy(w => w.Due).ThenBy(w => w.Order).FirstOrDefault();
                    if (next == null || next.Due > now)
                    {
                        DateTime until = next == null || next.Due > end ? end : next.Due;
                        Monitor.Wait(queue, until - now);
                        continue;
                    }
                    queue.Remove(next);
                }
                next.Action();
            }
            return true;
        }
    }

    public class DispatcherTimer
    {
        private object pending;

        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            pending = Dispatcher.UIThread.Schedule(Interval, Fire);
        }

        public void Stop()
        {
            if (pending != null) Dispatcher.UIThread.Cancel(pending);
            pending = null;
        }

        private void Fire()
        {
            pending = Dispatcher.UIThread.Schedule(Interval, Fire);
            if (Tick != null) Tick(this, EventArgs.Empty);
        }
    }
}
