/*
 * A priority queue manager fixed to priority download items with the given priority type, adding
 * no members.
 */
using System;

namespace Daltevan.DownloadManager
{
    public class FilePriorityQueueDownloadManager<TPriority> : PriorityQueueManager<IPriorityDownloadItem<TPriority>, TPriority> where TPriority : IComparable
    {
        // special priority type for FileDownloadManager
    }
}
