/*
 * Item event data giving the absolute byte offset at which the received stream starts.
 */
namespace Daltevan.DownloadManager
{
    public class FileDownloadManagerItemStreamReceivedEventArgs : DownloadManagerItemEventArgs<IFileDownloadItem>
    {
        public long StreamStartOffset { get; private set; }

        public FileDownloadManagerItemStreamReceivedEventArgs(IFileDownloadItem downloadItem, long streamStartOffset) : base(downloadItem)
        {
            StreamStartOffset = streamStartOffset;
        }
    }
}
