/*
 * Item event data telling whether the removal came from a RemoveFromQueue request on that item.
 */
namespace Daltevan.DownloadManager
{
    public class DownloadManagerQueueItemRemovedEventArgs<TDownloadItem> : DownloadManagerItemEventArgs<TDownloadItem> where TDownloadItem : IDownloadItem
    {
        public bool UserRequested { get; private set; }

        public DownloadManagerQueueItemRemovedEventArgs(TDownloadItem downloadItem, bool userRequested) 
            : base(downloadItem)
        {
            UserRequested = userRequested;
        }
    }
}
