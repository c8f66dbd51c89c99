using System.Collections.Generic;
using Daltevan.DownloadManager.Log;

namespace Daltevan.DownloadManager
{
    /// <summary>
    /// Describes a queue-driven downloader that works through items one at a time on a background
    /// loop.
    /// </summary>
    public partial interface IDownloadManager<TDownloadItem> where TDownloadItem : IDownloadItem
    {
        /// <summary>
        /// adds item to download queue.
        /// </summary>
        /// <param name="downloadItem"></param>
        /// <returns>returns true if item was added to queue successfully, false if it was already in queue</returns>
        bool Enqueue(TDownloadItem downloadItem);

        /// <summary>
        /// The order of the returned items is the order in which they would be downloaded.
        /// </summary>
        IEnumerable<TDownloadItem> GetQueue();

        bool HasItemInQueue(TDownloadItem downloadItem);

        bool RemoveFromQueue(TDownloadItem downloadItem);
        bool RemoveAllFromQueue(IEnumerable<TDownloadItem> downloadItems);

        bool ClearQueue();

        int QueueLength { get; }

        bool Start();

        bool Stop();

        bool IsStarted { get; }

        TDownloadItem CurrentItem { get; }

        /// <summary>
        /// Blocks until the queue has drained, without stopping the loop.
        /// </summary>
        void WaitForEmptyQueue();
        /// <summary>
        /// Blocks until the background loop has exited after Stop().
        /// </summary>
        void WaitForStop();

        ILogger Logger { get; set; }
    }
}
