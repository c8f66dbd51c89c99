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

        /// <summary>
        /// One client for all calls, so each call doesn't leave a client and its connections behind.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        public async Task<Stream> ReceiveStream(TDownloadItem source)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered in memory.
            var response = await httpClient.SendAsync(
                new HttpRequestMessage(HttpMethod.Get, source.SourceUri),
                HttpCompletionOption.ResponseHeadersRead);

            // Any non-success status yields null rather than an exception, so callers must check
            // for null. Such a response is disposed first, which releases its connection.
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStreamAsync();
            }
            response.Dispose();
            return null;
        }
    }
}
