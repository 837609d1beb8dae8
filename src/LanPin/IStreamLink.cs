/*
 * The carrier a Session runs over: one ordered connection that opens and accepts isolated duplex
 * streams. MultiplexLink (over TLS, or over a reliable datagram stream) and SmartLink implement it.
 */
namespace LanPin;

internal interface IStreamLink : IAsyncDisposable
{
    /// <summary>Names the path the link takes, shown in status text.</summary>
    string PathName { get; }

    Task<Stream> Open(CancellationToken ct);

    Task<Stream> Accept(CancellationToken ct);
}
