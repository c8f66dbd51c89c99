using System;
using System.Collections.Generic;
using Daltevan.DownloadManager.Log;

namespace Daltevan.DownloadManager
{
    /// <summary>
    /// Implements IDownloadManager. Very basic abstract class for implementing download managers. When deriving class, extend
    /// IDownloadQueueManager (for implementing DownloadItem class based queue management) and BaseFileDownloadManager (for implementing Background Thread Download)
    /// </summary>
    public abstract class BaseDownloadManager<TDownloadItem> : IDownloadManager<TDownloadItem>
        where TDownloadItem : IDownloadItem
    {
        /// <summary>
        /// Manager for queue handling (what to download next). This queue stores the downloads waiting, i.e. it's NOT the current download item
        /// and THEREFORE an item removed / returned from IDownloadQueueManager isn't in PendingQueue anymore.
        /// </summary>
        protected IDownloadQueueManager<TDownloadItem> PendingQueue { get; }
        
        public virtual bool Enqueue(TDownloadItem downloadItem)
        {
            return OnEnqueueDownloadItem(downloadItem);
        }

        public abstract IEnumerable<TDownloadItem> GetQueue();

        public abstract bool HasItemInQueue(TDownloadItem downloadItem);
        
        public virtual bool RemoveFromQueue(TDownloadItem downloadItem)
        {
            return OnRemoveDownloadItemFromQueue(downloadItem);
        }

        public virtual bool RemoveAllFromQueue(IEnumerable<TDownloadItem> downloadItems)
        {
            return OnRemoveDownloadItemsFromQueue(downloadItems);
        }

        public virtual bool ClearQueue()
        {
            return OnClearQueue();
        }

        public virtual int QueueLength
        {
            get
            {
                return PendingQueue.QueueLength;
            }
        }

        public abstract bool Start();

        public abstract bool Stop();

        public abstract bool IsStarted { get; }

        public abstract TDownloadItem CurrentItem { get; }

        public abstract void WaitForEmptyQueue();

        public abstract void WaitForStop();

        /// <summary>
        /// called by Main Thread, do not declare as virtual. maybe some synchronisation needed when downloading.
        /// </summary>
        public ILogger Logger { get; set; }

        /// <summary>
        /// The Tag the logger is called with
        /// </summary>
        public string Tag => this.GetType().ToString();

        protected BaseDownloadManager(IDownloadQueueManager<TDownloadItem> queueManager)
        {
            PendingQueue = queueManager;
            Logger = new DefaultLogger();
        }

        protected virtual bool OnEnqueueDownloadItem(TDownloadItem downloadItem)
        {
            return PendingQueue.Enqueue(downloadItem);
        }

        protected virtual bool OnRemoveDownloadItemFromQueue(TDownloadItem downloadItem)
        {
            return PendingQueue.RemoveFromQueue(downloadItem);
        }

        protected virtual bool OnRemoveDownloadItemsFromQueue(IEnumerable<TDownloadItem> downloadItems)
        {
            return PendingQueue.RemoveAllFromQueue(downloadItems);
        }

        protected virtual bool OnClearQueue()
        {
            return PendingQueue.ClearQueue();
        }

        /// <summary>
        /// Returns the receiver that supplies the stream for an item. A stream that is null is
        /// reported through OnItemDownloadError.
        /// </summary>
        protected abstract IDownloadStreamReceiver<TDownloadItem> OnDownloadStreamRequested(TDownloadItem downloadItem);

        /// <summary>
        /// Like the other hooks, this runs on the download task. Exceptions thrown here are logged
        /// and swallowed.
        /// </summary>
        protected virtual void OnItemDownloadStarted(DownloadManagerItemEventArgs<TDownloadItem> e)
        {
        }

        protected virtual void OnItemDownloadProgress(DownloadManagerItemProgressEventArgs<TDownloadItem> e)
        {
        }

        protected virtual void OnItemDownloadFinished(DownloadManagerItemEventArgs<TDownloadItem> e)
        {
        }

        protected virtual void OnItemDownloadError(DownloadManagerItemErrorEventArgs<TDownloadItem> e)
        {
        }

        protected virtual void OnItemDownloadCancelled(DownloadManagerItemEventArgs<TDownloadItem> e)
        {
        }

        protected virtual void OnQueueEmpty()
        {
        }

        /// <summary>
        /// handler of queue item removed event, called when:
        /// - some error happened while downloading
        /// - download finished
        /// - Stop() was called
        /// </summary>
        /// <param name="downloadItem"></param>
        [Obsolete]
        protected virtual void OnQueueItemRemoved(TDownloadItem downloadItem)
        {
        }

        /// <summary>
        /// handler of queue item removed event, called when:
        /// - some error happened while downloading
        /// - download finished
        /// - Stop was called
        /// - database app requested download remove
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnQueueItemRemoved(DownloadManagerQueueItemRemovedEventArgs<TDownloadItem> e)
        {
        }

        /// <summary>
        /// Raised once per item before the first chunk is read, with the absolute start offset.
        /// </summary>
        protected virtual void OnStreamReceived(FileDownloadManagerItemStreamReceivedEventArgs e)
        {
        }
    }
}
