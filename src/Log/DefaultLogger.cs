/*
 * Logger whose Debug does nothing, so every message given to it is dropped.
 */
namespace Daltevan.DownloadManager.Log
{
    public class DefaultLogger : ILogger
    {
        public void Debug(string tag, string message)
        {
        }
    }
}
