/*
 * A download item whose equality and hash code depend only on SourceUri, so two items with the
 * same URI but different other data count as equal; subclasses must supply Clone.
 */
using System;

namespace Daltevan.DownloadManager
{
    public abstract class BaseDownloadItem : IDownloadItem
    {
        public Uri SourceUri { get; }

        protected BaseDownloadItem(Uri sourceUri)
        {
            this.SourceUri = sourceUri;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            var other = obj as BaseDownloadItem;
            if (other == null) return false;

            return this.SourceUri == other.SourceUri;
        }

        public override int GetHashCode()
        {
            // A null SourceUri makes this throw, so such items can't serve as hash keys.
            return this.SourceUri.GetHashCode();
        }

        public abstract object Clone();
    }
}
