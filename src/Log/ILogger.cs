/*
 * Logging contract with one Debug method that takes a tag and a message.
 */
namespace Daltevan.DownloadManager.Log
{
    public interface ILogger
    {
        void Debug(string tag, string message);
    }
}
