/*
 * Wraps a response stream and holds back everything written to it in an in-memory buffer exposed
 * as OriginalBytes. Nothing reaches the wrapped stream until Flush, which forwards only the bytes
 * added since the previous flush and then flushes the inner stream. Reads, seeks, length, position
 * and the Can* flags go straight to the wrapped stream, so they describe it rather than the
 * buffer.
 */
using System;
using System.IO;
using System.Web;

namespace SaaS.WebUI.Security
{
    public class ErrorHandlerFilter : Stream
    {
        private readonly Stream _responseFilter;

        /// <summary>
        /// Keeps every byte written, including bytes already flushed.
        /// </summary>
        public MemoryStream OriginalBytes { get; private set; } 

        private int _flushedLength;

        public ErrorHandlerFilter(Stream responseFilter)
        {
            _responseFilter = responseFilter;
            OriginalBytes = new MemoryStream();
        }

        /// <summary>
        /// _flushedLength marks how much of the buffer has been sent. After 10 bytes a flush sends
        /// offset 0, count 10, and after 5 more the next flush sends offset 10, count 5.
        /// </summary>
        public override void Flush()
        {
            var arr = OriginalBytes.ToArray();
            _responseFilter.Write(arr, _flushedLength, arr.Length - _flushedLength);
            _flushedLength = arr.Length;
            _responseFilter.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _responseFilter.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _responseFilter.SetLength(value);
        }

        public override int Read(Byte[] buffer, int offset, int count)
        {
            return _responseFilter.Read(buffer, offset, count);
        }

        public override void Write(Byte[] buffer, int offset, int count)
        {
            OriginalBytes.Write(buffer, offset, count);
        }

        public override bool CanRead
        {
            get { return _responseFilter.CanRead; }
        }

        public override bool CanSeek
        {
            get { return _responseFilter.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return _responseFilter.CanWrite; }
        }

        public override long Length
        {
            get { return _responseFilter.Length; }
        }

        public override long Position
        {
            get
            {
                return _responseFilter.Position;
            }
            set
            {
                _responseFilter.Position = value;
            }
        }
    }
}
