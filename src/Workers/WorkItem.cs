/*
 * Base class for queued work: each instance gets a unique, increasing Seq from a counter shared by
 * all instances, so comparing items orders them by creation.
 */
using System;

namespace WebService.Workers
{
    class WorkItem : IComparable<WorkItem>
    {
        public long Seq { get; private set; }

        static readonly object _lock = new object();
        static long _nextSeq = 1L;

        public WorkItem()
        {
            lock (_lock)
            {
                Seq = _nextSeq;
                _nextSeq++;
            }
        }
        public virtual void Run() { }

        public int CompareTo(WorkItem other)
        {
            return Seq.CompareTo(other.Seq);
        }
    }
}
