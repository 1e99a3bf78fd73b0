/*
 * Lets a relayed connection be used as an ordinary `Stream`. `Length`, `Position`, `Seek` and
 * `SetLength` throw `NotSupportedException`. Disposing releases the `NetworkStream` first, then
 * the `TcpClient`.
 */
namespace VelnoZo.Core;

using System.Net.Sockets;

// 一条经过中转的连接：读写走 NetworkStream，关掉时连同 TcpClient 一起关。
public sealed class RelayLink : Stream
{
    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;

    public RelayLink(TcpClient tcp, NetworkStream stream)
    {
        _tcp = tcp;
        _stream = stream;
    }

    /// <summary>
    /// These report true for the whole lifetime, even after the link is closed; errors surface from
    /// the forwarded calls.
    /// </summary>
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => _stream.Read(buffer, offset, count);

    /// <summary>
    /// Both the `Memory` and the array async overloads are overridden, so async I/O goes straight
    /// to the `NetworkStream` rather than through `Stream`'s default adapters.
    /// </summary>
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        => _stream.ReadAsync(buffer, cancellationToken);

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => _stream.ReadAsync(buffer, offset, count, cancellationToken);

    public override void Write(byte[] buffer, int offset, int count) => _stream.Write(buffer, offset, count);

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        => _stream.WriteAsync(buffer, cancellationToken);

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => _stream.WriteAsync(buffer, offset, count, cancellationToken);

    public override void Flush() => _stream.Flush();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // Both the stream and the client are released only on an explicit `Dispose`, not from a
        // finalizer.
        if (disposing)
        {
            _stream.Dispose();
            _tcp.Dispose();
        }
        base.Dispose(disposing);
    }
}
