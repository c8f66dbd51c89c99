/*
 * Checks the range-reading stream against files on the local test server. It covers a whole copy
 * with a 1000-byte buffer size, and reads after seeks from the start and from the end. It also
 * covers how failed requests, a declared length longer than the file and a zero length are
 * reported, and whether the receiver opens a stream over an item's full URL.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Daltevan.DownloadManager.Tests
{
    public class HttpRemoteResourceStreamTests : IClassFixture<TestServer>
    {
        private readonly TestServer server;

        public HttpRemoteResourceStreamTests(TestServer server)
        {
            this.server = server;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            // Stream.ReadExactly fills all count bytes or throws EndOfStreamException, so a short
            // read fails the test.
            var bytes = new byte[count];
            stream.ReadExactly(bytes, 0, count);
            return bytes;
        }

        [Fact]
        public void ReadsAFileInRanges()
        {
            var bytes = server.WriteFile("ranges.bin", 3500);
            using (var stream = new HttpRemoteResourceStream(server.Url("ranges.bin").AbsoluteUri, bytes.Length, bufferSize: 1000))
            {
                var copy = new MemoryStream();
                // The 3500-byte length is not a multiple of the 1000-byte buffer size.
                stream.CopyTo(copy);
                Assert.Equal(bytes, copy.ToArray());
                // At the end, Read returns 0, as for any ended stream.
                Assert.Equal(0, stream.Read(new byte[10], 0, 10));
            }
        }

        [Fact]
        public void SeekReadsAtTheNewPosition()
        {
            var bytes = server.WriteFile("seek.bin", 3500);
            using (var stream = new HttpRemoteResourceStream(server.Url("seek.bin").AbsoluteUri, bytes.Length, bufferSize: 1000))
            {
                Assert.Equal(bytes.Take(100), ReadExactly(stream, 100));
                Assert.Equal(2000, stream.Seek(2000, SeekOrigin.Begin));
                Assert.Equal(bytes.Skip(2000).Take(10), ReadExactly(stream, 10));
                // Offsets from End count back from the declared length: 3500 - 10 = 3490.
                Assert.Equal(3490, stream.Seek(-10, SeekOrigin.End));
                Assert.Equal(bytes.Skip(3490), ReadExactly(stream, 10));
            }
        }

        [Fact]
        public void FailedRequestsThrow()
        {
            var bytes = server.WriteFile("short.bin", 100);
            var buffer = new byte[10];
            using (var missing = new HttpRemoteResourceStream(server.Url("missing.bin").AbsoluteUri, 10))
            {
                // A 404 surfaces as an IOException whose message names the status.
                Assert.Contains("NotFound", Assert.Throws<IOException>(() => missing.Read(buffer, 0, 10)).Message);
            }
            var timeoutUri = server.Url("status/408").AbsoluteUri;
            using (var timeout = new HttpRemoteResourceStream(timeoutUri, 10))
            {
                // Status 408 gets its own exception type, whose message includes the URL.
                Assert.Contains(timeoutUri, Assert.Throws<RequestTimeoutException>(() => timeout.Read(buffer, 0, 10)).Message);
            }
            using (var tooLong = new HttpRemoteResourceStream(server.Url("short.bin").AbsoluteUri, bytes.Length + 10))
            {
                // Declaring 110 bytes for a 100-byte file makes the read fail.
                Assert.Throws<InvalidOperationException>(() => tooLong.Read(buffer, 0, 10));
            }
            // A zero length is refused by the constructor, before any request is made.
            Assert.Throws<ArgumentOutOfRangeException>(() => new HttpRemoteResourceStream(server.Url("short.bin").AbsoluteUri, 0));
        }

        [Fact]
        public async Task ReceiverOpensTheItemsWholeUri()
        {
            var bytes = server.WriteFile("receiver.bin", 2500);
            var receiver = new HttpRemoteResourceDownloadStreamReceiver<IFileDownloadItem>(bytes.Length, bufferSize: 1000);
            using (var stream = await receiver.ReceiveStream(new FileDownloadItem(server.Url("receiver.bin"), "receiver.bin")))
            {
                Assert.Equal(bytes, ReadExactly(stream, bytes.Length));
            }
        }
    }
}
