using System;

namespace Daltevan.DownloadManager
{
    /// <summary>
    /// Constructors are internal, so only this assembly can create the exception; outside code can
    /// still catch it.
    /// </summary>
    public class RequestTimeoutException : Exception
    {
        internal RequestTimeoutException() : base() { }
        internal RequestTimeoutException(string message) : base(message) { }
        internal RequestTimeoutException(string message, Exception inner) : base(message, inner) { }
    }
}
