using System.IO;

namespace BradeTro.Web.Controllers;

/// <summary>
/// A write-only pass-through stream that throws an <see cref="IOException"/>
/// (with a "cap" Data marker) the first time a write would exceed the cap.
/// </summary>
internal static class CappedStream
{
    /// <summary>
    /// Returns a wrapper that allows up to <paramref name="limit"/> bytes to be written
    /// to <paramref name="target"/>, then throws for any overage. The underlying stream
    /// is left for the caller to dispose.
    /// </summary>
    public static Stream Beyond(Stream target, int limit) =>
        new CappedWriteStream(target, limit);

    private sealed class CappedWriteStream : Stream
    {
        private readonly Stream _inner;
        private readonly int _limit;
        private long _written;

        public CappedWriteStream(Stream inner, int limit)
        {
            _inner = inner;
            _limit = limit;
        }

        public override bool CanWrite => true;
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override long Length => _written;
        public override long Position
        {
            get => _written;
            set => throw new NotSupportedException();
        }

        public override void Flush() => _inner.Flush();

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_written + count > _limit)
                throw NewCapException();
            _inner.Write(buffer, offset, count);
            _written += count;
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException();

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (_written + count > _limit)
                throw NewCapException();
            await _inner.WriteAsync(buffer, offset, count, cancellationToken);
            _written += count;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (_written + buffer.Length > _limit)
                throw NewCapException();
            await _inner.WriteAsync(buffer, cancellationToken);
            _written += buffer.Length;
        }

        public override long Seek(long offset, SeekOrigin origin) =>
            throw new NotSupportedException();

        public override void SetLength(long value) =>
            throw new NotSupportedException();

        private static IOException NewCapException()
        {
            var ex = new IOException("Upload exceeds the configured size cap.");
            ex.Data["cap"] = true;
            return ex;
        }
    }
}
