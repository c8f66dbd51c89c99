/*
 * A read-only, seekable Stream over a remote HTTP resource of known length. Reads are served from
 * an in-memory buffer, and when the buffer runs empty, one Range GET refills it with up to
 * buffer-size bytes starting at the next requested position. The blocking .Result calls surface
 * request failures as AggregateException, and Read rethrows them as specific exceptions or as
 * IOException. Seeking only moves the positions and drops the buffer, so a resumed read begins
 * with a fresh range request.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace Daltevan.DownloadManager
{
    /// <summary>
    /// This class downloads ranges for up to restrictedToRangeLengthKb and sets next ranges asynchronously, when this threshold is reached.
    /// This is necessary in order to support (resumable) download.
    /// </summary>
    public sealed class HttpRemoteResourceStream : Stream
    {
        private readonly HttpClient client;
        /// <summary>
        /// Absolute offset of the first byte not yet fetched; it runs ahead of nextReadPosition by
        /// the bytes still held in the buffer.
        /// </summary>
        private long nextRequestPosition;
        /// <summary>
        /// Absolute offset of the next byte returned by Read; Position reports this one.
        /// </summary>
        private long nextReadPosition;
        private readonly ArrayBuffer buffer;
        private readonly Uri remoteUri;
        /// <summary>
        /// Cancelled on dispose so a pending SendAsync stops.
        /// </summary>
        private readonly CancellationTokenSource tokenSource = new CancellationTokenSource();

        internal const int DefaultBufferKiloBytes = 80;

        public HttpRemoteResourceStream(string url, long length, HttpMessageHandler httpHandler = null, int? bufferSize = null, TimeSpan? readTimeout = null)
        {
            if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out remoteUri))
            {
                throw new ArgumentOutOfRangeException(nameof(url), url, "invalid url");
            }
            else if (length <= 0)
            {
                // A positive length is required because range bounds and end-of-stream are
                // computed from it.
                throw new ArgumentOutOfRangeException(nameof(length), length, "length must be positive");
            }

            if (httpHandler == null)
            {
                client = new HttpClient();
            }
            else
            {
                client = new HttpClient(httpHandler);
            }
            // HttpClient.Timeout applies to each range request; it defaults to one minute.
            client.Timeout = readTimeout ?? TimeSpan.FromMinutes(1.0);

            nextRequestPosition = nextReadPosition = 0;
            Length = length;

            // The buffer size is the largest range fetched per request.
            buffer = new ArrayBuffer(bufferSize ?? DefaultBufferKiloBytes * 1024);
        }

        public override bool CanRead => true;

        public override bool CanSeek => true;

        public override bool CanWrite => false;

        public override void Flush()
        {
        }

        public override long Length { get; }

        public override long Position
        {
            get
            {
                return this.nextReadPosition;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, "value cannot be negative");
                }
                else if (value > this.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, "value cannot exceed stream length");
                }

                // Both positions move together. The buffered bytes belong to the old position, so
                // they are dropped and the next read fetches a range from the new one.
                nextReadPosition = value;
                nextRequestPosition = value;
                buffer.Clear();
            }
        }

        public override int Read(byte[] destination, int offset, int count)
        {
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset), offset, "offset cannot be negative");
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count), count, "offset cannot be negative");
            if (offset + count > destination.Length) throw new ArgumentOutOfRangeException(nameof(Length), destination.Length, "offset + count exceeds array length");

            // Remaining bytes are clamped to int.MaxValue so the cast can't overflow on very large
            // resources.
            var availableStreamSize = (int)Math.Min(Length - nextReadPosition, int.MaxValue);
            var requestedSize = Math.Min(count, availableStreamSize);

            // At the end of the stream, or for a zero count, Read returns 0 without a request.
            if (requestedSize == 0) return 0;

            // A request is made only when the buffer is empty, so one Read call fetches at most
            // one range.
            if (buffer.AvailableBytesCount == 0) 
            {
                // for backward compatibility ...
                try
                {
                    GetNextChunk(buffer);
                }
                catch (AggregateException ae)
                {
                    // Cancellation, disposal and timeout failures are rethrown unwrapped so
                    // callers can tell them apart; anything else becomes an IOException.
                    if (ae.InnerException is OperationCanceledException)
                    {
                        throw ae.InnerException;
                    }
                    else if (ae.InnerException is ObjectDisposedException)
                    {
                        throw ae.InnerException;
                    }
                    else if (ae.InnerException is RequestTimeoutException)
                    {
                        throw ae.InnerException;
                    }
                    else if (ae.InnerExceptions.Count == 0)
                    {
                        throw new IOException("failed to access remote url", ae.InnerException);
                    }
                    else
                    {
                        throw new IOException("failed to access remote url", ae);
                    }
                }
            }

            var bytes = buffer.Read(destination, offset, requestedSize);
            nextReadPosition += bytes;
            return bytes;
        }

        /// <summary>
        /// resolves the uri which belongs to a requested byte range
        /// </summary>
        internal IRangeUrlResolver UrlResolver { get; set; }

        /// <summary>
        /// Downloads the next bytes from Url into the buffer.
        /// So call this only, if buffer is guaranteed to be empty!
        /// </summary>
        private void GetNextChunk(ArrayBuffer buffer)
        {
            // Example: Length 200000, buffer size 81920, next request at 163840: upperBound =
            // min(200000, 245760) - 1 = 199999, so 36160 bytes are expected.
            var requestOffset = this.nextRequestPosition;
            var upperBound = Math.Min(Length, this.nextRequestPosition + buffer.Size) - 1;

            Uri uriFromRange = remoteUri;
            IRangeUrlResolver resolver = this.UrlResolver;
            // Without a resolver every range goes to the constructor's URI; with one, each range
            // may map to its own URI.
            if (resolver != null)
            {
                uriFromRange = resolver.GetUriForRange(requestOffset, upperBound);
            }

            using (var request = new HttpRequestMessage(HttpMethod.Get, uriFromRange))
            {
                // HTTP Range bounds are inclusive, which is why upperBound is one less than the
                // end offset.
                request.Headers.Range = new RangeHeaderValue(requestOffset, upperBound);
                // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed
                // into the buffer below instead of being loaded first.
                using (HttpResponseMessage response = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, tokenSource.Token).Result)
                {
                    if (!response.IsSuccessStatusCode || response.Content == null)
                    {
                        // A 408 status becomes a RequestTimeoutException; any other failure
                        // becomes an IOException that includes the response body if it can be
                        // read.
                        if (response.StatusCode == HttpStatusCode.RequestTimeout)
                        {
                            throw new RequestTimeoutException(string.Format("response statuscode = {0} at {1}", response.StatusCode, uriFromRange));
                        }

                        string errorDescription = $"received http status {response.StatusCode} for url {uriFromRange}";
                        if (response.Content != null)
                        {
                            try
                            {
                                // Try to read the content to get some additional information about the actual error
                                var responseContent = response.Content.ReadAsStringAsync().Result;
                                errorDescription += "\r\nResponse content:\r\n" + responseContent;
                            }
                            catch { }
                        }
                        throw new IOException(errorDescription);
                    }

                    using (var stream = response.Content.ReadAsStreamAsync().Result)
                    {
                        buffer.Put(stream);
                    }

                    // A response whose length differs from the requested range (for example a
                    // full-body 200 reply) is rejected.
                    if (buffer.AvailableBytesCount != upperBound - requestOffset + 1)
                    {
                        throw new InvalidOperationException($"unexpected chunk length; expected={upperBound - requestOffset + 1}, actual={buffer.AvailableBytesCount}, read position: {nextReadPosition}");
                    }

                    // Only the request position moves here; nextReadPosition moves as Read hands
                    // bytes out.
                    this.nextRequestPosition += buffer.AvailableBytesCount;
                }
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin:
                    Position = offset;
                    break;
                case SeekOrigin.Current:
                    // Relative seek: at position 100, Seek(-40, Current) goes to 60; the setter
                    // rejects results below 0 or beyond Length.
                    Position = Position + offset;
                    break;
                case SeekOrigin.End:
                    // SeekOrigin.End adds the offset, so Seek(-1, End) lands on the last byte and
                    // Seek(0, End) on the end, where Read returns 0.
                    Position = Length + offset;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(origin));
            }

            return Position;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("cannot set Length");
        }

        public override void Write(byte[] writerBuffer, int offset, int count)
        {
            throw new NotSupportedException("cannot Write");
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Disposing the HttpClient also disposes a handler passed to the constructor, since
            // the one-argument HttpClient constructor takes ownership of it.
            if (disposing)
            {
                tokenSource.Cancel();
                client.Dispose();
            }
        }
    }
}
