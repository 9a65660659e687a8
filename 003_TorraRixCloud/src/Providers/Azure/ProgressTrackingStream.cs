/*
 * Wraps a writable target so that each write, synchronous or asynchronous, goes to the target
 * first and is then added to a running total. That total is handed to the tracker as the bytes
 * written so far. Reading, seeking and resizing all throw, while Length and Position both report
 * the total.
 */
namespace TorraRix.Cloud.Providers.Azure;

/// <summary>
/// Write-through stream over the caller's download target that reports the running byte count
/// to a <see cref="TransferProgressTracker"/>. The target stays open when this is disposed.
/// </summary>
internal class ProgressTrackingStream : Stream
{
    private readonly Stream _inner;
    private readonly TransferProgressTracker _tracker;
    private long _written;

    public ProgressTrackingStream(Stream inner, TransferProgressTracker tracker)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _tracker = tracker;
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    /// <summary>
    /// Length is the number of bytes written through this wrapper, not the length of the target,
    /// which may already have held data.
    /// </summary>
    public override long Length => _written;
    public override long Position { get => _written; set => throw new NotSupportedException(); }

    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count)
    {
        _inner.Write(buffer, offset, count);
        // The count is added only after the inner write returns, so a write that throws adds
        // nothing to the total.
        Advance(count);
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await _inner.WriteAsync(buffer, cancellationToken);
        Advance(buffer.Length);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    private void Advance(int count)
    {
        // Interlocked.Add returns the new total, so writes of 4096 and then 1000 bytes report 4096
        // and then 5096. With a null tracker the bytes are still counted.
        _tracker?.ReportProgress(Interlocked.Add(ref _written, count));
    }
}
