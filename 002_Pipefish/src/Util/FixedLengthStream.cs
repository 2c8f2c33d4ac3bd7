/*
 * Wraps a stream so that reads stop after a set number of bytes, while writes, seeking and
 * position pass straight through.
 */
using System.IO;

namespace Pipefish.Util
{
    public class FixedLengthStream : Stream
    {
        readonly Stream underlying;
        readonly long length;
        /// <summary>
        /// Bytes returned by Read so far; only Read changes it.
        /// </summary>
        long readSoFar = 0;

        /// <summary>Initializes a new instance of the <see cref="FixedLengthStream"/> class.</summary>
        public FixedLengthStream(Stream underlying, long length)
        {
            this.underlying = underlying;
            this.length = length;
        }

        public override void Flush()
        {
            this.underlying.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return this.underlying.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            this.underlying.SetLength(value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // For length 10 with 8 bytes already read, remaining is 2, so a request for 5 bytes
            // asks the underlying stream for just 2.
            long remaining = length - this.readSoFar;

            // At the limit it reports end of stream without calling the underlying stream.
            if (remaining == 0)
                return 0;

            // The cast cannot overflow, since remaining is below count here and count is an int.
            if (count > remaining)
                count = (int) remaining;

            var read = this.underlying.Read(buffer, offset, count);
            this.readSoFar += read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            this.underlying.Write(buffer, offset, count);
        }

        public override bool CanRead
        {
            get { return this.underlying.CanRead; }
        }

        public override bool CanSeek
        {
            get { return this.underlying.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return this.underlying.CanWrite; }
        }

        public override long Length
        {
            // Reports the fixed length, not the underlying stream's.
            get { return this.length; }
        }

        public override long Position
        {
            get { return this.underlying.Position; }
            set { this.underlying.Position = value; }
        }
    }
}
