using System;
using System.IO;

namespace Daltevan.DownloadManager
{
    /// <summary>
    /// Fixed-size byte buffer that is refilled whole and then read out sequentially.
    /// </summary>
    public sealed class ArrayBuffer
    {
        private readonly byte[] buffer;
        private int bytesInBuffer = 0;
        private int positionInBuffer = 0;

        public ArrayBuffer(int size)
        {
            Size = size;
            buffer = new byte[size];
        }

        public int Size { get; }

        public void Clear()
        {
            bytesInBuffer = 0;
            positionInBuffer = 0;
        }

        public void Put(byte[] data)
        {
            // Throws if data is longer than Size, because Array.Copy checks the destination's
            // bounds.
            Array.Copy(data, buffer, data.Length);
            bytesInBuffer = data.Length;
            positionInBuffer = 0;
        }

        public void Put(Stream stream)
        {
            bytesInBuffer = 0;
            var chunkSize = 0;
            do
            {
                // Keeps reading until the stream returns 0 or the buffer is full; when full, the
                // requested count is 0, so the read returns 0 and the loop ends.
                chunkSize = stream.Read(buffer, bytesInBuffer, buffer.Length - bytesInBuffer);
                bytesInBuffer += chunkSize;
            }
            while (chunkSize > 0);
            positionInBuffer = 0;
        }

        public int AvailableBytesCount => bytesInBuffer - positionInBuffer;

        public int Read(byte[] destination, int offset, int max)
        {
            // Example: 100 bytes buffered and 40 already read, with max 64, copies 60 bytes.
            var bytesToRead = Math.Min(max, bytesInBuffer - positionInBuffer);
            // Returns 0 once the buffer is drained; the caller must refill it with Put.
            if (bytesToRead == 0) return 0;
            Array.Copy(buffer, positionInBuffer, destination, offset, bytesToRead);
            positionInBuffer += bytesToRead;
            return bytesToRead;
        }
    }
}
