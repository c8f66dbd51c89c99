using System;

namespace Daltevan.DownloadManager
{
    /// <summary>
    /// The constructors here are internal, so only this assembly can create the exception with
    /// them; outside code can still catch it.
    /// </summary>
    public partial class RequestTimeoutException
    {
        internal RequestTimeoutException() : base() { }
        internal RequestTimeoutException(string message, Exception inner) : base(message, inner) { }
    }
}
