/*
 * Hands out, for each download item, an HttpRemoteResourceStream over the item's absolute URI,
 * built with the length, handler, buffer size and read timeout given to the constructor.
 * StartOffset is never set here, so it stays null.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System;
using System.IO;

namespace Daltevan.DownloadManager
{
    public class HttpRemoteResourceDownloadStreamReceiver<TDownloadItem> : IDownloadStreamReceiver<TDownloadItem>
        where TDownloadItem : IDownloadItem
    {
        private readonly HttpMessageHandler httpMsgHandler;
        private readonly int? bufferSize;
        private readonly TimeSpan? readTimeout;

        public long? StartOffset { get; private set; }

        public long? ContentLength { get; private set; }

        public async Task<Stream> ReceiveStream(TDownloadItem source)
        {
            // The constructor sets ContentLength from a non-nullable long, and nothing else here
            // changes it, so Value does not throw.
            return new HttpRemoteResourceStream(source.SourceUri.AbsoluteUri, ContentLength.Value, httpMsgHandler, bufferSize, readTimeout);
        }

        public HttpRemoteResourceDownloadStreamReceiver(long length, HttpMessageHandler httpMsgHandler = null, int? bufferSize = null, TimeSpan? readTimeout = null)
        {
            ContentLength = length;
            this.httpMsgHandler = httpMsgHandler;
            this.bufferSize = bufferSize;
            this.readTimeout = readTimeout;
        }
    }
}
