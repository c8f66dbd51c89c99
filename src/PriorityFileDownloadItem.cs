/*
 * A file download item that also carries a priority; equality still depends only on SourceUri, so
 * priority doesn't affect duplicate checks.
 */
using System;

namespace Daltevan.DownloadManager
{
    public class PriorityFileDownloadItem<TPriority> : FileDownloadItem, IPriorityDownloadItem<TPriority> where TPriority : IComparable
    {
        public TPriority Priority { get; private set; }

        public PriorityFileDownloadItem(Uri sourceUri, string destinationFileName, TPriority priority)
            : base(sourceUri, destinationFileName)
        {
            Priority = priority;
        }

        public override object Clone()
        {
            // The copy keeps the priority, so a cloned item keeps its place in priority ordering.
            return new PriorityFileDownloadItem<TPriority>(this.SourceUri, this.DestinationFileName, this.Priority);
        }
    }
}
