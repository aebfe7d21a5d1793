/*
 * Wraps a target stream for writing only. Each Write or WriteAsync passes the bytes to the target
 * and then reports the running total to the progress callback, with a percentage when the total
 * length is known. Reads, seeks and length changes throw NotSupportedException, and Position reads
 * back the bytes written so far.
 */
using System;
using System.IO;
using System.Net.Http.Handlers;
using System.Threading;
using System.Threading.Tasks;

namespace Brimeto.Connect.Client.Common.IO
{
    /// <summary>
    /// A write-through stream over a target that reports each write as <see cref="HttpProgressEventArgs"/>.
    /// </summary>
    internal class ProgressStream : Stream
    {
        private readonly Stream target;
        private readonly Action<HttpProgressEventArgs> progress;
        /// <summary>
        /// Null when the total is unknown; the percentage is then always 0.
        /// </summary>
        private readonly long? length;
        private long bytesWritten;

        /// <summary>
        /// Initializes a stream that writes to <paramref name="target"/> and reports to <paramref name="progress"/>.
        /// </summary>
        /// <param name="length">The number of bytes that will be written, when it is known.</param>
        public ProgressStream(Stream target, Action<HttpProgressEventArgs> progress, long? length = null)
        {
            this.target = target;
            this.progress = progress;
            this.length = length;
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        /// <summary>
        /// Throws even when a length was given to the constructor.
        /// </summary>
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => bytesWritten;
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
            target.Flush();
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            return target.FlushAsync(cancellationToken);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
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
            target.Write(buffer, offset, count);
            // The report follows the target write, so a write that throws is not counted.
            Report(count);
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            await target.WriteAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
            Report(count);
        }

        private void Report(int count)
        {
            bytesWritten += count;
            // A null or zero length compares false and gives 0. With length 200, a total of 50
            // gives 50 * 100 / 200 = 25, computed in long before the cast.
            int percentage = length > 0 ? (int)(bytesWritten * 100 / length.Value) : 0;
            // The callback runs on the writing thread before the write returns, with no user
            // token.
            progress(new HttpProgressEventArgs(percentage, null, bytesWritten, length));
        }
    }
}
