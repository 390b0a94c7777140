/*
 * Keeps WorkItems in a SortedSet ordered by Seq, so TryDequeue always takes the earliest-created
 * item. Enqueue, TryDequeue, Contains and Clear all take one lock, so several threads can use the
 * same schedule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace WebService.Workers
{
    class WorkItemSchedule : IEnumerable<WorkItem>
    {
        private readonly object _lock = new object();
        private readonly SortedSet<WorkItem> _items = new SortedSet<WorkItem>();

        public void Clear()
        {
            lock (_lock)
            {
                _items.Clear();
            }
        }

        public bool Contains(WorkItem item)
        {
            lock (_lock)
            {
                return _items.Contains(item);
            }
        }

        public void Enqueue(WorkItem item)
        {
            lock (_lock)
            {
                // Seq is unique, so different items never collide; adding the same instance twice
                // leaves a single entry.
                _items.Add(item);
            }
        }

        public bool TryDequeue(out WorkItem result)
        {
            lock (_lock)
            {
                // When the set is empty, el is null, result is set to null, and false is returned.
                WorkItem el = _items.FirstOrDefault();
                _items.Remove(el);
                result = el;
                if (el != null) return true;
            }
            return false;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public IEnumerator<WorkItem> GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
