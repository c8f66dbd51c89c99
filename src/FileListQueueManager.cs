/*
 * A list-based queue manager fixed to file download items, adding nothing.
 */
namespace Daltevan.DownloadManager
{
    public class FileListQueueManager : ListQueueManager<IFileDownloadItem>
    {
    }
}
