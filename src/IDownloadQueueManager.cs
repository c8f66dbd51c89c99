/*
 * Contract for a download queue: Peek shows the next item without removing it. In ListQueueManager
 * and PriorityQueueManager, the bool results report whether the queue changed, so a duplicate
 * Enqueue returns false.
 */
using System.Collections.Generic;

namespace Daltevan.DownloadManager
{
    public interface IDownloadQueueManager<TDownloadItem>
        where TDownloadItem : IDownloadItem
    {
        bool HasItems { get; }

        int QueueLength { get; }

        bool Exists(TDownloadItem downloadItem);

        TDownloadItem Peek();

        bool Enqueue(TDownloadItem downloadItem);

        bool EnqueueOnTop(TDownloadItem downloadItem);

        IEnumerable<TDownloadItem> GetQueue();

        bool HasItem(TDownloadItem downloadItem);

        bool RemoveFromQueue(TDownloadItem downloadItem);

        bool RemoveAllFromQueue(IEnumerable<TDownloadItem> downloadItems);

        bool ClearQueue();
    }
}
