/*
 * A file download item adding a destination file name; equality still comes only from SourceUri.
 */
using System;

namespace Daltevan.DownloadManager
{
    public class FileDownloadItem : BaseDownloadItem, IFileDownloadItem
    {
        public string DestinationFileName { get; private set; }

        public FileDownloadItem(Uri sourceUri, string destinationFileName) : base(sourceUri)
        {
            DestinationFileName = destinationFileName;
        }

        public override object Clone()
        {
            // Builds a new item from the same URI and file name rather than sharing this instance.
            return new FileDownloadItem(this.SourceUri, this.DestinationFileName);
        }
    }
}
