/*
 * Supplies the shared base for both transports: a non-seekable read/write Stream that routes every
 * array and synchronous overload to the two Memory-based async methods that subclasses override.
 */
namespace LanPin;

// =============================================================
// DuplexStream：连接载体之上的统一双工数据管道。无论底层是多路逻辑通道
// 还是可靠 UDP，上层都只面对 Stream，不接触任何具体载体类型。
// =============================================================

abstract class DuplexStream : Stream
{
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>
    /// The synchronous overloads block the calling thread until the async operation finishes.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
        => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count)
        => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

    /// <summary>
    /// Flushing is a no-op here. ReliableDatagramStream overrides FlushAsync to wait for acks, but
    /// synchronous Flush still returns at once.
    /// </summary>
    public override void Flush() { }
    public override Task FlushAsync(CancellationToken ct) => Task.CompletedTask;
}
