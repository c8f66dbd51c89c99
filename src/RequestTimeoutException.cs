using System.IO;

namespace Daltevan.DownloadManager
{
    /// <summary>
    /// describes a connection timeout while connecting to a resource online
    /// </summary>
    public partial class RequestTimeoutException : IOException
    {
        public RequestTimeoutException(string message) : base(message)
        {

        }
    }
}
