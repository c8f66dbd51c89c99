/*
 * A single background worker downloads queued file items one at a time. Enqueue and the removal
 * methods work on the pending queue and signal manual-reset events. The loop started by Start
 * peeks an item, makes it current, and takes it out of the queue. It reads the item's stream in
 * chunks, handing each chunk to OnStreamChunkRead, and raises started, progress, finished, error,
 * cancelled and removed callbacks. When the queue is empty the loop idles on an event until
 * Enqueue or Stop wakes it. Cancelling the current item is cooperative: RemoveFromQueue sets a
 * state flag, and the loop checks that flag after each chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Daltevan.DownloadManager
{
    public abstract class BaseFileDownloadManager<TFileDownloadItem> :
        BaseDownloadManager<TFileDownloadItem>
        where TFileDownloadItem : class, IFileDownloadItem
    {

        /// <summary>
        /// Size in bytes of the buffer reused for every ReadAsync call. Each chunk passed to
        /// OnStreamChunkRead is at most this long.
        /// </summary>
        private const int BufferLength = 81920;

        #region comparable to DownloadManager Windows Service handling

        /// <summary>
        /// This event is set, when queue is empty. If an item is added to the queue, this event will be reset
        /// </summary>
        private readonly ManualResetEvent _nonEmptyQueueEvent = new ManualResetEvent(false);

        /// <summary>
        /// this event is set, when queue is empty
        /// </summary>
        private readonly ManualResetEvent _emptyQueueEvent = new ManualResetEvent(true);

        /// <summary>
        /// This event is set, when loop SHOULD BE STOPPED.
        /// It shouldn't be set, while loop is active, if stop is requested
        /// </summary>
        private readonly ManualResetEvent _loopStoppedEvent = new ManualResetEvent(true);

        /// <summary>
        /// Written by the worker task and read from other threads without a lock; volatile makes
        /// each read see the latest write.
        /// </summary>
        private volatile bool _isStarted = false;

        /// <summary>
        /// when starting downloadManager via Start() command, this task is spin up indepentent of conducted thread
        /// </summary>
        private Task _downloadTask;
        /// <summary>
        /// A new source is made on each Start. Stop cancels it, and the worker checks its token
        /// between items and after each chunk.
        /// </summary>
        private CancellationTokenSource _downloadTaskCancellationTokenSrc;

        /// <summary>
        /// determines the download item currently processed. This property has NO queue functionality,
        /// i.e. when downloadItem was finished, it will be nulled
        /// </summary>
        private TFileDownloadItem _currentDownloadItem;

        /// <summary>
        /// don't use any lock on CurrentItem readout.
        /// CurrentItem may return null at any time - use IsStarted and PendingStarted in order to get notified, when download is finished
        /// </summary>
        public override TFileDownloadItem CurrentItem
        {
            get
            {
                // Callers get a copy made under the lock, so they never hold the live item, which
                // the worker may set to null at any time.
                lock (_currentDownloadItemLock)
                {
                    return (TFileDownloadItem)_currentDownloadItem?.Clone();
                }
            }
        }

        /// <summary>
        /// download state of download. Used in order to analyze, why current download item is null and, if current item was canceled by
        /// user by request, download state is triggered
        /// </summary>
        private DownloadState _currentDownloadItemState;

        /// <summary>
        /// RemoveFromQueue takes this lock and then the state lock inside it. The worker takes the
        /// state lock on its own, so the locks are always taken in that order.
        /// </summary>
        private readonly object _currentDownloadItemLock = new object();
        private readonly object _currentDownloadItemStateLock = new object();

        /// <summary>
        /// Makes Start and Stop run one at a time, so their checks of _downloadTask and their
        /// changes to it don't interleave.
        /// </summary>
        private readonly object _commandSync = new object();

        protected BaseFileDownloadManager(IDownloadQueueManager<TFileDownloadItem> queueManager)
            : base(queueManager)
        {
        }

        public override bool Enqueue(TFileDownloadItem downloadItem)
        {
            Logger.Debug(Tag, "Enqueue");

            // The events change only when the queue accepts the item. Resetting the empty event
            // blocks WaitForEmptyQueue, and setting the non-empty event wakes a worker idling at
            // its WaitOne.
            if (PendingQueue.Enqueue(downloadItem))
            {
                _emptyQueueEvent.Reset();
                _nonEmptyQueueEvent.Set();

                return true;
            }

            return false;
        }

        /// <summary>
        /// enqueues a file on top of the pending queue.
        /// </summary>
        public bool EnqueueOnTop(TFileDownloadItem downloadItem)
        {
            Logger.Debug(Tag, "Enqueue");

            // Same signalling as Enqueue. Only where the item is placed in the queue differs.
            if (PendingQueue.EnqueueOnTop(downloadItem))
            {
                _emptyQueueEvent.Reset();
                _nonEmptyQueueEvent.Set();

                return true;
            }

            return false;
        }

        public override bool RemoveFromQueue(TFileDownloadItem downloadItem)
        {
            Logger.Debug(Tag, "RemoveFromQueue " + downloadItem?.DestinationFileName);

            if (downloadItem == null)
            {
                Logger.Debug(Tag, "RemoveFromQueue downloadItem is null");
                return false;
            }

            // Holding this lock keeps the worker from switching or clearing the current item while
            // it is compared. The worker also raises the removed callbacks under this lock, so the
            // two paths don't overlap.
            lock (_currentDownloadItemLock)
            {
                Logger.Debug(Tag, "RemoveFromQueue remove current item");

                // if item is concurrently downloaded, cancel download and return true
                if (_currentDownloadItem != null && downloadItem.Equals(_currentDownloadItem))
                {
                    lock (_currentDownloadItemStateLock)
                    {
                        // Only a started download is marked. The worker reads CancelRequested
                        // after its next chunk, then raises the cancelled callback and reports the
                        // removal with UserRequested true.
                        if (_currentDownloadItemState == DownloadState.Started)
                        {
                            _currentDownloadItemState = DownloadState.CancelRequested;
                        }
                    }

                    // Returns before the download actually stops; the worker ends it after the
                    // chunk in progress.
                    return true;
                }

                // iteminfo wasn't found in download thread, check in queue
                bool result = PendingQueue.RemoveFromQueue(downloadItem);

                // A queued item that was never started gets both removed callbacks here, with
                // UserRequested true. Exceptions from the callbacks are only logged, so the
                // removal still stands.
                if (result)
                {
                    // raise event, when actually was removed
                    try
                    {
#pragma warning disable 612, 618
                        OnQueueItemRemoved(downloadItem);
#pragma warning restore 612, 618
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(Tag, "Unhandled exception at OnQueueItemRemoved: " + ex.Message + Environment.NewLine + ex.StackTrace);
                    }
                    // raise event
                    try
                    {
                        OnQueueItemRemoved(new DownloadManagerQueueItemRemovedEventArgs<TFileDownloadItem>(downloadItem, true));
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(Tag, "Unhandled exception at OnQueueItemRemoved: " + ex.Message + Environment.NewLine + ex.StackTrace);
                    }
                }
                
                return result;
            }
        }

        public override bool RemoveAllFromQueue(IEnumerable<TFileDownloadItem> downloadItems)
        {
            Logger.Debug(Tag, "RemoveAllFromQueue");

            lock (_currentDownloadItemLock)
            {
                // With nothing pending and no current item, the method returns false without
                // looking at the given items.
                if (QueueLength == 0 && _currentDownloadItem == null)
                {
                    return false;
                }
            }

            bool allRemoved = true;
            foreach (var downloadItem in downloadItems)
            {
                Logger.Debug(Tag, "RemoveAllFromQueue - removing item=" + downloadItem.DestinationFileName);
                // &= evaluates RemoveFromQueue for every item even after a failure. The result is
                // true only if every removal succeeded, and true for an empty list.
                allRemoved &= RemoveFromQueue(downloadItem);
            }

            return allRemoved;
        }

        public override bool ClearQueue()
        {
            Logger.Debug(Tag, "ClearQueue");

            // The single & makes both operands run, so the current download is marked for
            // cancellation even when clearing the pending queue returns false.
            return PendingQueue.ClearQueue() & RemoveFromQueue(_currentDownloadItem);
        }

        public override bool HasItemInQueue(TFileDownloadItem downloadItem)
        {
            if (downloadItem == null)
                throw new ArgumentNullException(nameof(downloadItem));

            // Counts both the item being downloaded and the pending items, using the item's
            // Equals.
            return downloadItem.Equals(_currentDownloadItem) || PendingQueue.HasItem(downloadItem);
        }

        public override IEnumerable<TFileDownloadItem> GetQueue()
        {
            // Returns a snapshot: a copy of the current item first, then the pending items, built
            // under the lock so the current item can't be nulled halfway.
            lock (_currentDownloadItemLock)
            {
                List<TFileDownloadItem> result = new List<TFileDownloadItem>();

                if (_currentDownloadItem != null)
                {
                    result.Add((TFileDownloadItem) _currentDownloadItem.Clone());
                }
                result.AddRange(PendingQueue.GetQueue());

                return result;
            }
        }

        public override bool Start()
        {
            Logger.Debug(Tag, "Start");

            lock (_commandSync)
            {
                // IsStarted becomes true only once the task body runs, so just after Start it may
                // still be false. The _downloadTask check below covers that gap.
                if (IsStarted)
                {
                    Logger.Debug(Tag, "Start Is already started");
                    return false;
                }

                if (_downloadTask != null)
                {
                    Logger.Debug(Tag, "Start Is downloadTask is not null");
                    return false;
                }

                _downloadTaskCancellationTokenSrc = new CancellationTokenSource();
                CancellationToken cancellationToken = _downloadTaskCancellationTokenSrc.Token;

                Logger.Debug(Tag, "Start spin download task");

                // Only the task is stored here; the loop itself sets _isStarted and resets the
                // stop event when it begins.
                _downloadTask = Task.Run(async () => { await StartDownloadingFiles(cancellationToken); }, _downloadTaskCancellationTokenSrc.Token);
            }

            return true;
        }

        /// <summary>
        /// Worker loop. The outer loop lives until cancellation. The inner loop drains the queue
        /// one item at a time, and between drains the worker blocks on _nonEmptyQueueEvent. On exit
        /// it clears _downloadTask and resets the events so Start can run again.
        /// </summary>
        private async Task StartDownloadingFiles(CancellationToken cancellationToken)
        {
            _isStarted = true;
            // WaitForStop blocks on this event from here until the loop exits.
            _loopStoppedEvent.Reset();

            Logger.Debug(Tag, "downloadTask started");
            
            while (!cancellationToken.IsCancellationRequested)
            {
                while (PendingQueue.HasItems)
                {
                    // Stop clears the queue, but this check also ends the drain early if
                    // cancellation arrives while items remain.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    lock (_currentDownloadItemLock)
                    {
                        _currentDownloadItem = PendingQueue.Peek();
                    }

                    if (_currentDownloadItem != null)
                    {
                        // The item is taken out of the pending queue once it is current, so it is
                        // never counted twice. GetQueue and HasItemInQueue find it through
                        // _currentDownloadItem instead.
                        PendingQueue.RemoveFromQueue(_currentDownloadItem);

                        // Started is set before the Started event, so a RemoveFromQueue from its
                        // handler marks the item for cancellation and isn't overwritten.
                        lock (_currentDownloadItemStateLock)
                        {
                            _currentDownloadItemState = DownloadState.Started;
                        }

                        try
                        {
                            OnItemDownloadStarted(new DownloadManagerItemEventArgs<TFileDownloadItem>(_currentDownloadItem));
                        }
                        catch (Exception e)
                        {
                            Logger.Debug(Tag, "Unhandled exception at OnItemDownloadStarted: " + e.Message + Environment.NewLine + e.StackTrace);
                        }

                        bool isDownloadCanceledOnPurpose = false;
                        bool isUserRequested = false;

                        try
                        {
                            // An exception from the subclass here, or anywhere in the try, goes to
                            // the catch below. That raises the error callback in place of the
                            // finished one.
                            IDownloadStreamReceiver<TFileDownloadItem> streamReceiver = OnDownloadStreamRequested(_currentDownloadItem);
                            // for backward compatibility, a receiver starting at or beyond the content length is treated as a finished download.
                            if (streamReceiver.StartOffset != null && streamReceiver.ContentLength != null
                                                                   && streamReceiver.StartOffset >= streamReceiver.ContentLength)
                            {
                                try
                                {
                                    OnItemDownloadProgress(new DownloadManagerItemProgressEventArgs<TFileDownloadItem>(_currentDownloadItem, 100));
                                }
                                catch (Exception e)
                                {
                                    Logger.Debug(Tag, "Unhandled exception at OnItemDownloadProgress: " + e.Message + Environment.NewLine + e.StackTrace);
                                }
                            }
                            else
                            {
                                // The blocking GetResult keeps the whole item on this worker
                                // thread. Disposing the stream through using releases it on every
                                // exit path, including break and throw.
                                using (Stream stream = streamReceiver.ReceiveStream(_currentDownloadItem).GetAwaiter().GetResult())
                                {
                                    if (stream != null)
                                    {
                                        var buffer = new byte[BufferLength];
                                        // requestOffset counts absolute bytes of the resource and
                                        // drives progress; read counts the stream position and is
                                        // the offset given with each chunk.
                                        var requestOffset = streamReceiver.StartOffset ?? 0;
                                        // A seekable stream may already be positioned, for example
                                        // after a resume, so chunk offsets start from its
                                        // Position; otherwise they start at 0.
                                        var read = stream.CanSeek ? stream.Position : 0;

                                        try
                                        {
                                            OnStreamReceived(new FileDownloadManagerItemStreamReceivedEventArgs(_currentDownloadItem, requestOffset));
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.Debug(Tag, "Unhandled exception at OnStreamReceived: " + e.Message + Environment.NewLine + e.StackTrace);
                                        }
                                        
                                        while (true)
                                        {
                                            int bytesRead = stream.ReadAsync(buffer, 0, BufferLength).GetAwaiter().GetResult();
                                            Logger.Debug(Tag, string.Format("bytesRead from stream {0}", bytesRead));
                                            if (bytesRead > 0)
                                            {
                                                // Waits for the handler before the next ReadAsync,
                                                // because the same buffer is overwritten by that
                                                // read. Exceptions here are not caught locally and
                                                // end the item through the error path.
                                                OnStreamChunkRead(new FileDownloadManagerItemChunkReadEventArgs(_currentDownloadItem, read, bytesRead, buffer)).GetAwaiter().GetResult();

                                                read += bytesRead;
                                                requestOffset += bytesRead;

                                                // update progress
                                                try
                                                {
                                                    int? progress = null;

                                                    if (streamReceiver.ContentLength != null)
                                                    {
#pragma warning disable 8629
                                                        // Example: StartOffset 500, ContentLength 2000,
                                                        // after one 500-byte chunk requestOffset is 1000,
                                                        // giving 50. The int cast truncates, so 1999 of 2000
                                                        // reports 99. With no ContentLength, progress is
                                                        // null.
                                                        progress = (int)(100.0 * requestOffset / streamReceiver.ContentLength);
#pragma warning restore 8629
                                                    }

                                                    OnItemDownloadProgress(new DownloadManagerItemProgressEventArgs<TFileDownloadItem>(_currentDownloadItem, progress));
                                                }
                                                catch (Exception e)
                                                {
                                                    Logger.Debug(Tag, "Unhandled exception at OnItemDownloadProgress: " + e.Message + Environment.NewLine + e.StackTrace);
                                                }
                                            }

                                            // check, wether cancelrequested or databaseApp requested stop
                                            if (_currentDownloadItemState == DownloadState.CancelRequested)
                                            {
                                                try
                                                {
                                                    isUserRequested = true;
                                                    OnItemDownloadCancelled(new DownloadManagerItemEventArgs<TFileDownloadItem>(_currentDownloadItem));
                                                }
                                                catch (Exception e)
                                                {
                                                    Logger.Debug(Tag, "Unhandled exception at OnItemDownloadCancelled: " + e.Message + Environment.NewLine + e.StackTrace);
                                                }

                                                isDownloadCanceledOnPurpose = true;
                                                break;
                                            }

                                            // break, when task cancelled, i.e. app stopped
                                            if (cancellationToken.IsCancellationRequested)
                                            {
                                                try
                                                {
                                                    OnItemDownloadCancelled(new DownloadManagerItemEventArgs<TFileDownloadItem>(_currentDownloadItem));
                                                }
                                                catch (Exception e)
                                                {
                                                    Logger.Debug(Tag, "Unhandled exception at OnItemDownloadCancelled: " + e.Message + Environment.NewLine + e.StackTrace);
                                                }

                                                isDownloadCanceledOnPurpose = true;
                                                break;
                                            }

                                            // The cancel checks come before this end-of-stream
                                            // test. If a cancel is flagged during the last read,
                                            // the item is reported as cancelled, not finished.
                                            if (bytesRead <= 0)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        throw new NullReferenceException("received stream is null");
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                isDownloadCanceledOnPurpose = true; // not canceled on purpose, but set in order to suppress the finished event
                                OnItemDownloadError(new DownloadManagerItemErrorEventArgs<TFileDownloadItem>(_currentDownloadItem, e));
                            }
                            catch (Exception ex)
                            {
                                Logger.Debug(Tag, "Unhandled exception at OnItemDownloadError: " + ex.Message + Environment.NewLine + ex.StackTrace);
                            }
                        }

                        // Reached on normal end of stream and on the StartOffset >= ContentLength
                        // shortcut; cancel and error paths set the flag so finished is not raised.
                        if (!isDownloadCanceledOnPurpose)
                        {
                            try
                            {
                                OnItemDownloadFinished(new DownloadManagerItemEventArgs<TFileDownloadItem>(_currentDownloadItem));
                            }
                            catch (Exception e)
                            {
                                Logger.Debug(Tag, "Unhandled exception at OnItemDownloadFinished: " + e.Message + Environment.NewLine + e.StackTrace);
                            }
                        }

                        // The removed callbacks and the nulling happen under the current-item
                        // lock. A concurrent RemoveFromQueue, GetQueue or CurrentItem therefore
                        // sees either the item with its callbacks done or no item.
                        lock (_currentDownloadItemLock)
                        {
                            // for backward compatibility
#pragma warning disable 612, 618
                            try
                            {
                                OnQueueItemRemoved(_currentDownloadItem);
                            }
                            catch (Exception e)
                            {
                                Logger.Debug(Tag, "Unhandled exception at OnQueueItemRemoved: " + e.Message + Environment.NewLine + e.StackTrace);
                            }
#pragma warning restore 612, 618

                            // this is exactly the same as the obsolete OnQueueItemRemoved call.
                            try
                            {
                                // UserRequested is true only when RemoveFromQueue marked this
                                // item; Stop-driven cancellation, errors and normal completion
                                // report false.
                                OnQueueItemRemoved(new DownloadManagerQueueItemRemovedEventArgs<TFileDownloadItem>(_currentDownloadItem, isUserRequested));
                            }
                            catch (Exception e)
                            {
                                Logger.Debug(Tag, "Unhandled exception at OnQueueItemRemoved: " + e.Message + Environment.NewLine + e.StackTrace);
                            }

                            _currentDownloadItem = null;
                        }
                    }
                }

                // The queue is checked again here because items may have been added after the
                // inner loop saw it empty. The non-empty event is reset before that check, so an
                // Enqueue that lands after the check still wakes the idle wait below.
                _nonEmptyQueueEvent.Reset();
                // If work arrived, the events are restored and the outer loop drains again without
                // waiting.
                if (PendingQueue.HasItems)
                {
                    Logger.Debug(Tag, "downloadTask PendingQueue has item(s)");
                    _emptyQueueEvent.Reset();
                    _nonEmptyQueueEvent.Set();
                }
                else
                {
                    // All items in queue are already scanned

                    Logger.Debug(Tag, "downloadTask PendingQueue has no items");
                    // Releases WaitForEmptyQueue callers before OnQueueEmpty runs.
                    _emptyQueueEvent.Set();

                    // Raise OnEmptyQueueEvent
                    OnQueueEmpty();
                }
                
                Logger.Debug(Tag, $"downloadTask cancellation requested={cancellationToken.IsCancellationRequested}");
                // Cancellation ends the loop only here, after the queue state is settled, so the
                // cleanup below always runs on the way out.
                if (cancellationToken.IsCancellationRequested)
                {
                    // if thread is stopped, set _downloadTask to null. Otherwise, thread will stay idle at _nonEmptyQueueEvent.WaitOne()
                    break;
                }

                // stay idle while queue is empty ...

                Logger.Debug(Tag, "downloadTask before nonEmptyQueueEvent wait");
                // Woken by Enqueue, EnqueueOnTop or Stop; since the event is manual-reset, it
                // stays set until the next pass resets it.
                _nonEmptyQueueEvent.WaitOne();
            }

            // Nulling the task lets a later Start pass its checks. Setting the empty and stop
            // events frees any waiters, and resetting the non-empty event makes a new loop idle
            // until there is work.
            _downloadTask = null;
            _isStarted = false;
            _emptyQueueEvent.Set();
            _nonEmptyQueueEvent.Reset();
            _loopStoppedEvent.Set();

            Logger.Debug(Tag, "StartDownloadingFiles download task finished");
        }

        public override bool Stop()
        {
            Logger.Debug(Tag, "Stop");

            lock (_commandSync)
            {
                // Returns false if no loop is running or cancellation already ended the task.
                if (_downloadTask == null)
                {
                    Logger.Debug(Tag, "Stop downloadTask is null");
                    return false;
                }

                if (_downloadTask.IsCanceled)
                {
                    Logger.Debug(Tag, "Stop downloadTask is canceled");
                    return false;
                }

                Logger.Debug(Tag, "Stop clearing queue");
                // Clearing first marks the current item for cancellation, which the loop handles
                // after its next chunk. The token is cancelled next.
                ClearQueue();

                Logger.Debug(Tag, "Stop canceling download task");
                _downloadTaskCancellationTokenSrc?.Cancel();

                // WaitOne(0) tests the event without blocking. If the worker is idle, setting the
                // event wakes it so it can see the token and exit.
                if (!_nonEmptyQueueEvent.WaitOne(0))
                {
                    // there are zero items in queue
                    _emptyQueueEvent.Reset();
                    _nonEmptyQueueEvent.Set();
                }

                return true;
            }
        }

        public override void WaitForEmptyQueue()
        {
            Logger.Debug(Tag, "WaitForEmptyQueue");
            // Blocks until the worker finds the queue empty or stops; it doesn't start the worker,
            // so with items queued and no Start it waits indefinitely.
            _emptyQueueEvent.WaitOne();
        }

        public override void WaitForStop()
        {
            Logger.Debug(Tag, "WaitForStop");

            // Returns at once if the loop isn't running; otherwise blocks until the worker sets
            // _loopStoppedEvent on exit.
            if (!IsStarted)
            {
                Logger.Debug(Tag, "WaitForStop already stopped");
                return;
            }

            Logger.Debug(Tag, "WaitForStop before loopStoppedEvent wait");
            _loopStoppedEvent.WaitOne();
            Logger.Debug(Tag, "WaitForStop after loopStoppedEvent wait");
        }

        public override bool IsStarted
        {
            get
            {
                return _isStarted;
            }
        }

        /// <summary>
        /// Called once per non-empty chunk with the stream offset, the byte count and the shared
        /// buffer; only the first ChunkLength bytes are valid.
        /// </summary>
        public abstract Task OnStreamChunkRead(FileDownloadManagerItemChunkReadEventArgs e);

        #endregion

        /// <summary>
        /// Per-item flag: the worker sets Started when an item begins, and RemoveFromQueue changes
        /// it to CancelRequested; no code shown sets Unknown.
        /// </summary>
        private enum DownloadState
        {
            Unknown = 0,
            Started = 1,
            CancelRequested = 2
        }
    }
}
