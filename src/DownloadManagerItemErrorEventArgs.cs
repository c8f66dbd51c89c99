/*
 * Item event data that also carries the exception which ended a download.
 */
using System;

namespace Daltevan.DownloadManager
{
    public class DownloadManagerItemErrorEventArgs<TDownloadItem> : DownloadManagerItemEventArgs<TDownloadItem> where TDownloadItem : IDownloadItem
    {
        public Exception Error { get; private set; }

        public DownloadManagerItemErrorEventArgs(TDownloadItem downloadItem, Exception error)
            : base(downloadItem)
        {
            Error = error;
        }
    }
}
