/*
 * Forwards reading, writing, seeking and length calls to an inner stream. On dispose it also
 * disposes a set of extra objects, such as the response and the client behind a body stream. A
 * caller that holds only the stream can then free everything the stream depends on. The wrapper
 * takes ownership of the inner stream and every extra when it is built.
 */
namespace TorraRix.Cloud.Providers
{
    /// <summary>
    /// Hands out a response body stream and disposes the objects behind it (response, client)
    /// together with it.
    /// </summary>
    public class ResponseStreamWrapper : Stream
    {
        private readonly Stream _innerStream;
        private readonly IDisposable[] _resourcesToDispose;

        public ResponseStreamWrapper(Stream innerStream, params IDisposable[] resourcesToDispose)
        {
            _innerStream = innerStream ?? throw new ArgumentNullException(nameof(innerStream));
            // A null params array becomes empty, so Dispose can loop without a check; null entries
            // inside the array are skipped there instead.
            _resourcesToDispose = resourcesToDispose ?? [];
        }

        public override bool CanRead => _innerStream.CanRead;
        public override bool CanSeek => _innerStream.CanSeek;
        public override bool CanWrite => _innerStream.CanWrite;
        public override long Length => _innerStream.Length;
        public override long Position { get => _innerStream.Position; set => _innerStream.Position = value; }

        public override void Flush() => _innerStream.Flush();
        public override int Read(byte[] buffer, int offset, int count) => _innerStream.Read(buffer, offset, count);
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            _innerStream.ReadAsync(buffer, offset, count, cancellationToken);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            _innerStream.ReadAsync(buffer, cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => _innerStream.Seek(offset, origin);
        public override void SetLength(long value) => _innerStream.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => _innerStream.Write(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The body stream is closed before the extras, so it goes before the response or
                // client that produced it.
                _innerStream.Dispose();
                foreach (var resource in _resourcesToDispose)
                    resource?.Dispose();
            }
            // With disposing false only the base runs, and no managed object is touched.
            base.Dispose(disposing);
        }
    }
}
