/*
 * Keeps priority download items in a list sorted by ascending Priority, with the next item to take
 * at the tail, which is what Peek returns. Enqueue clones the item and inserts it before the first
 * entry whose priority is equal or higher, while EnqueueOnTop appends it to the tail. As in
 * ListQueueManager, every member locks the one list reentrantly, and duplicates by Equals are
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Daltevan.DownloadManager
{
    public class PriorityQueueManager<TPriorityDownloadItem, TPriority> : IDownloadQueueManager<TPriorityDownloadItem>
        where TPriorityDownloadItem : IPriorityDownloadItem<TPriority>
        where TPriority : IComparable
    {
        private readonly List<TPriorityDownloadItem> items = new List<TPriorityDownloadItem>();

        public bool Exists(TPriorityDownloadItem downloadItem)
        {
            lock (items)
            {
                return items.Exists(item => item.Equals(downloadItem));
            }
        }

        public TPriorityDownloadItem Peek()
        {
            lock (items)
            {
                // The highest priority sits last, so it is returned first; an empty queue gives
                // default(TPriorityDownloadItem).
                return HasItems ? items[items.Count - 1] : default(TPriorityDownloadItem);
            }
        }

        public bool Enqueue(TPriorityDownloadItem downloadItem)
        {
            lock (items)
            {
                if (Exists(downloadItem)) return false;
                var item = (TPriorityDownloadItem)downloadItem.Clone();
                if (HasItems)
                {
                    // For priorities [1, 3, 5], a new 3 compares above 1 and equal to 3, so it
                    // goes in at index 1: [1, 3new, 3, 5]. Among equal priorities, the older entry
                    // stays nearer the tail and is taken first.
                    for (var i = 0; i < QueueLength; i++)
                    {
                        if (item.Priority.CompareTo(items[i].Priority) <= 0)
                        {
                            items.Insert(i, item);
                            return true;
                        }
                    }
                }
                // This is reached when the list is empty or the new priority is above every entry,
                // for example 7 against [1, 3, 5], which puts it at the tail and makes it next.
                items.Add(item);
                return true;
            }
        }

        /// <summary>
        /// Appends at the tail, which Peek reads, so the item is dequeued next.
        /// </summary>
        public bool EnqueueOnTop(TPriorityDownloadItem downloadItem)
        {
            lock (items)
            {
                if (Exists(downloadItem)) return false;
                var item = (TPriorityDownloadItem)downloadItem.Clone();
                // Appending here ignores Priority, so ascending order holds only if the item's
                // priority is no less than the current last item's.
                items.Add(item);
                return true;
            }
        }

        public bool RemoveFromQueue(TPriorityDownloadItem downloadItem)
        {
            lock (items)
            {
                var itemsToRemove =
                    items
                        .Where(item => item.Equals(downloadItem))
                        .ToList();
                // Every entry equal to the argument is removed, and false is returned only when
                // none matched.
                if (!itemsToRemove.Any()) return false;
                items.RemoveAll(itemsToRemove.Contains);
                return true;
            }
        }

        public bool RemoveAllFromQueue(IEnumerable<TPriorityDownloadItem> downloadItems)
        {
            var isChanged = false;
            foreach (var item in downloadItems)
            {
                // Removals lock one at a time, so the batch is not atomic; every item is still
                // tried because |= does not short-circuit.
                isChanged |= RemoveFromQueue(item);
            }
            return isChanged;
        }

        public bool ClearQueue()
        {
            lock (items)
            {
                if (!items.Any()) return false;
                items.Clear();
                return true;
            }
        }

        public IEnumerable<TPriorityDownloadItem> GetQueue()
        {
            lock (items)
            {
                // Returns clones in stored order, lowest priority first, so the last element is
                // the one Peek would give.
                return items.Select(item => (TPriorityDownloadItem)item.Clone()).ToList();
            }
        }

        public bool HasItem(TPriorityDownloadItem downloadItem)
        {
            lock (items)
            {
                return items.Contains(downloadItem);
            }
        }

        public bool HasItems => QueueLength > 0;

        public int QueueLength
        {
            get
            {
                lock (items)
                {
                    return items.Count;
                }
            }
        }

        /// <summary>
        /// Compares by Priority in ascending order, the same order Enqueue keeps.
        /// </summary>
        private static int SortByPriority(TPriorityDownloadItem x, TPriorityDownloadItem y)
        {
            return x.Priority.CompareTo(y.Priority);
        }
    }
}
