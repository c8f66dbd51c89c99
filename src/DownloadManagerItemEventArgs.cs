/*
 * Base event data holding the download item a callback refers to.
 */
namespace Daltevan.DownloadManager
{
    public class DownloadManagerItemEventArgs<TDownloadItem> where TDownloadItem : IDownloadItem
    {
        public TDownloadItem DownloadItem { get; private set; }

        public DownloadManagerItemEventArgs(TDownloadItem downloadItem)
        {
            DownloadItem = downloadItem;
        }
    }
}
