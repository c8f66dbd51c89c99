/*
 * A file download item with a comparable Priority, which PriorityQueueManager orders by.
 */
using System;

namespace Daltevan.DownloadManager
{
    public interface IPriorityDownloadItem<TPriority> : IFileDownloadItem
        where TPriority : IComparable
    {
        TPriority Priority { get; }
    }
}
