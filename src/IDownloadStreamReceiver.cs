/*
 * Gets a download item's data as a Stream, with an optional start offset and length.
 */
using System.IO;
using System.Threading.Tasks;

namespace Daltevan.DownloadManager
{
    public interface IDownloadStreamReceiver<TDownloadItem>
        where TDownloadItem : IDownloadItem
    {
        long? StartOffset { get; }

        long? ContentLength { get; }

        Task<Stream> ReceiveStream(TDownloadItem downloadItem);
    }
}
