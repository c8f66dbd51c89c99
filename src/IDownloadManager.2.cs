using Daltevan.DownloadManager.Log;
using System.Collections.Generic;

namespace Daltevan.DownloadManager
{
    /// <summary>
    /// Processes a queue of items one at a time, reported by CurrentItem; Tag labels log messages.
    /// </summary>
    public interface IDownloadManager<TDownloadItem>
        where TDownloadItem : IDownloadItem
    {
        string Tag { get; }

        ILogger Logger { get; set; }

        TDownloadItem CurrentItem { get; }

        bool IsStarted { get; }

        int QueueLength { get; }

        IEnumerable<TDownloadItem> GetQueue();

        bool Enqueue(TDownloadItem downloadItem);

        bool HasItemInQueue(TDownloadItem downloadItem);

        bool RemoveFromQueue(TDownloadItem downloadItem);

        bool RemoveAllFromQueue(IEnumerable<TDownloadItem> downloadItems);

        bool ClearQueue();

        bool Start();

        bool Stop();

        /// <summary>
        /// Blocks until the queue has been drained.
        /// </summary>
        void WaitForEmptyQueue();

        void WaitForStop();
    }
}
