/*
 * A fixed-size byte array holding one contiguous run of data, tracked by a start offset and a
 * length. Put appends bytes after the run and Discard drops bytes from its front. When the free
 * tail is too short for a Put, the run is first moved down to index 0, so free space at the front
 * is reused only at that point.
 */
using System;
using System.Diagnostics;

namespace Daltevan.DownloadManager
{
    internal partial class ArrayBuffer
    {
        private byte[] _array;
        private int _offset;
        private int _length;

        public ArrayBuffer(int bytes)
        {
            this._array = new byte[bytes];
            this._offset = 0;
            this._length = 0;
        }

        public int Size
        {
            get
            {
                return _array.Length;
            }
        }

        public int AvailableBytesCount => _length;

        public void Put(byte[] from, int offset, int count)
        {
            Debug.Assert(from != null, "from != null");
            Debug.Assert(offset >= 0, "offset >= 0");
            Debug.Assert(count >= 0, "count >= 0");

            Debug.Assert(from.Length - offset >= count);

            Debug.Assert(_array.Length - _offset >= _length);

            // Free tail = size - offset - length. Example: size 10, offset 6, length 3, Put of 4:
            // the tail is 1, so the 3 bytes move to index 0 and the new 4 are written at index 3,
            // giving length 7.
            if (_array.Length - _offset - _length < count)
            {
                // There is not enough space. Shift any existing data down to make room.
                if (_length != 0)
                {
                    Buffer.BlockCopy(_array, _offset, _array, 0, _length);
                }
                _offset = 0;
                Debug.Assert(_array.Length >= count + _length, "_array.Length >= count + _length");
            }
            Buffer.BlockCopy(from, offset, _array, _offset + _length, count);
            _length += count;
        }

        public void Discard(int count)
        {
            Debug.Assert(count >= 0 && count <= _length, "count >= 0 && count <= _length");

            _length -= count;
            _offset += count;

            // Once the buffer is empty the offset goes back to 0, so the next Put has the whole
            // array without needing a shift.
            if (_length == 0)
            {
                _offset = 0;
            }
        }
    }
}
