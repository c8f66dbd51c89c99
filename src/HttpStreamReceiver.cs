using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Daltevan.DownloadManager
{
    public class HttpStreamReceiver<TDownloadItem> : IDownloadStreamReceiver<TDownloadItem>
        where TDownloadItem : IDownloadItem
    {
        public long? StartOffset { get; protected set; }

        public long? ContentLength { get; protected set; }

        public async Task<Stream> ReceiveStream(TDownloadItem source)
        {
            // A new HttpClient is created for each call and is never disposed.
            var httpClient = new HttpClient();
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered in memory.
            var response = await httpClient.SendAsync(
                new HttpRequestMessage(HttpMethod.Get, source.SourceUri),
                HttpCompletionOption.ResponseHeadersRead);

            // Any non-success status yields null rather than an exception, so callers must check
            // for null.
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync() : null;
        }
    }
}
