/*
 * Refills and drains the shared _array: Clear and both Put overloads reset _offset to 0 and set
 * _length, while Read copies from _offset and then passes the copied count to Discard.
 */
using System;
using System.IO;

namespace Daltevan.DownloadManager
{
    internal sealed partial class ArrayBuffer
    {
        public void Clear()
        {
            _length = 0;
            _offset = 0;
        }

        public void Put(byte[] data)
        {
            Array.Copy(data, _array, data.Length);
            _length = data.Length;
            _offset = 0;
        }

        public void Put(Stream stream)
        {
            _length = 0;
            var chunkSize = 0;
            do
            {
                // The loop ends when Read returns 0, either at stream end or once _array is full,
                // since a zero count reads nothing.
                chunkSize = stream.Read(_array, _length, _array.Length - _length);
                _length += chunkSize;
            }
            while (chunkSize > 0);
            _offset = 0;
        }

        public int Read(byte[] destination, int offset, int max)
        {
            // For example, with _length 10 and max 4, only 4 bytes are copied.
            var bytesToRead = Math.Min(max, _length);
            if (bytesToRead == 0) return 0;
            Array.Copy(_array, _offset, destination, offset, bytesToRead);
            Discard(bytesToRead);
            return bytesToRead;
        }
    }
}
