/*
 * A class with no members.
 */
namespace Daltevan.DownloadManager
{
    public class DownloadItem
    {
    }
}
