/*
 * Read-only, forward-only wrapper stream that counts the bytes pulled through Read and raises
 * ProgressChanged after every read with the running total and the inner stream's length, so
 * whoever reads it to the end can turn the two into a percentage.
 */
using System;
using System.IO;

namespace MelbeVex
{
    /**
     *  Поток только для чтения поверх данного потока; после каждого чтения сообщает,
     *  сколько байт прочитано из общей длины (событие ProgressChanged).
     */
    public class StreamWithProgress : Stream
    {
        private Stream _stream;
        /// <summary>
        /// Running total of bytes returned by Read; Position reports it, since the wrapper cannot
        /// seek.
        /// </summary>
        private long _bytesRead;

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public StreamWithProgress(Stream stream, Action<int> progress)
        {
            _stream = stream;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // A last read that returns 0 still raises the event with an unchanged total, so
            // listeners get one more report at end of stream.
            int read = _stream.Read(buffer, offset, count);
            _bytesRead += read;
            if (ProgressChanged != null)
                ProgressChanged(this, new ProgressChangedEventArgs(_bytesRead, Length));
            return read;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        /// <summary>
        /// With a handler attached, every Read asks this, so the inner stream must be able to
        /// report its length.
        /// </summary>
        public override long Length { get { return _stream.Length; } }

        public override long Position
        {
            get { return _bytesRead; }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(long bytesRead, long length)
            {
                BytesRead = bytesRead;
                Length = length;
            }

            public long BytesRead { get; private set; }
            public long Length { get; private set; }
        }
    }
}
