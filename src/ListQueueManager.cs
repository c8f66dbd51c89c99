/*
 * Keeps download items in a FIFO list: Enqueue appends, EnqueueOnTop inserts at the front, and
 * Peek reads index 0 without removing it. Every member locks the same list, and because C# locks
 * are reentrant, Enqueue can call Exists while holding it. Items go in and come out through Clone,
 * and an item equal by Equals to one already queued is refused.
 */
using System.Collections.Generic;
using System.Linq;

namespace Daltevan.DownloadManager
{
    public class ListQueueManager<TDownloadItem> : IDownloadQueueManager<TDownloadItem>
        where TDownloadItem : IDownloadItem
    {
        private readonly List<TDownloadItem> items = new List<TDownloadItem>();

        public bool Exists(TDownloadItem downloadItem)
        {
            lock (items)
            {
                return items.Exists(item => item.Equals(downloadItem));
            }
        }

        public TDownloadItem Peek()
        {
            lock (items)
            {
                // On an empty queue this returns default(TDownloadItem), which is null when the
                // item type is a class.
                return QueueLength > 0 ? items[0] : default(TDownloadItem);
            }
        }

        public bool Enqueue(TDownloadItem downloadItem)
        {
            lock (items)
            {
                if (Exists(downloadItem)) return false;
                // If Equals is left as reference equality, the clone differs from the caller's
                // instance, so a later Exists or HasItem with that instance returns false.
                items.Add((TDownloadItem)downloadItem.Clone());
                return true;
            }
        }

        public bool EnqueueOnTop(TDownloadItem downloadItem)
        {
            lock (items)
            {
                if (Exists(downloadItem)) return false;
                items.Insert(0, (TDownloadItem)downloadItem.Clone());
                return true;
            }
        }

        public bool RemoveFromQueue(TDownloadItem downloadItem)
        {
            lock (items)
            {
                // Every match is collected first, so several equal entries are all removed, and
                // false is returned only when none matched.
                var itemsToRemove =
                    items
                        .Where(item => item.Equals(downloadItem))
                        .ToList();
                if (!itemsToRemove.Any()) return false;
                items.RemoveAll(itemsToRemove.Contains);
                return true;
            }
        }

        public bool RemoveAllFromQueue(IEnumerable<TDownloadItem> downloadItems)
        {
            var isChanged = false;
            foreach (var item in downloadItems)
            {
                // Each call takes the lock on its own, so other threads may act between removals;
                // |= does not short-circuit, so every item is tried.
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

        public IEnumerable<TDownloadItem> GetQueue()
        {
            lock (items)
            {
                return items.Select(item => (TDownloadItem)item.Clone()).ToList();
            }
        }

        public bool HasItem(TDownloadItem downloadItem)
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
    }
}
