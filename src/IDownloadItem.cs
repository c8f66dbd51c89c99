/*
 * Describes a download by its source Uri plus Clone, which the queue managers use to make copies.
 */
using System;

namespace Daltevan.DownloadManager
{
    public interface IDownloadItem
    {
        Uri SourceUri { get; }

        object Clone();
    }
}
