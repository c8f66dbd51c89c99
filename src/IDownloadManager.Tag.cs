/*
 * Adds a read-only string Tag to the generic download manager interface.
 */
namespace Daltevan.DownloadManager
{
    public partial interface IDownloadManager<TDownloadItem>
        where TDownloadItem : IDownloadItem
    {
        string Tag { get; }
    }
}
