/*
 * A download item that also carries a destination file name.
 */
namespace Daltevan.DownloadManager
{
    public interface IFileDownloadItem : IDownloadItem
    {
        string DestinationFileName { get; }
    }
}
