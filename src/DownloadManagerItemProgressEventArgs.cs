/*
 * Item event data with a percentage, which is null when the total length is unknown.
 */
namespace Daltevan.DownloadManager
{
    public class DownloadManagerItemProgressEventArgs<TDownloadItem> : DownloadManagerItemEventArgs<TDownloadItem> where TDownloadItem : IDownloadItem
    {
        public int? Progress { get; private set; }

        public DownloadManagerItemProgressEventArgs(TDownloadItem downloadItem, int? progress)
            : base(downloadItem)
        {
            Progress = progress;
        }
    }
}
