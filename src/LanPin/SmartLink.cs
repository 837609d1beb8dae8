/*
 * Pairs two peers through a WebSocket coordinator, then carries a multiplexed stream over either
 * direct UDP or the coordinator relay. WebSocketWire reads one socket in a background loop. It
 * sends binary frames to a byte pipe used as relay stream data, and text frames, parsed as JSON,
 * to a small control queue. SmartLink creates or joins a room over that wire and registers its UDP
 * socket with the coordinator using signed probes. It exchanges PIN-keyed probes with the peer's
 * announced endpoint and waits for the coordinator's "selected" message. It then wraps either a
 * reliable datagram stream over UDP or the wire itself in a MultiplexLink.
 */
namespace LanPin;

using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// IPv4 UDP 打洞失败或任一方主动选择中继时，协调服务器转发同样加密的游戏流。
// 控制消息与中继数据共用同一 WebSocket；端到端 TLS 与 PIN 验证仍由两端完成。
internal sealed class WebSocketWire : DuplexStream
{
    private readonly ClientWebSocket socket = new();
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Relay bytes pushed by ReadLoop wait here until ReadAsync takes them. PushAsync is awaited,
    /// so a slow reader can hold up the receive loop.
    /// </summary>
    private readonly BytePipe input = new(262_144);
    /// <summary>
    /// ClientWebSocket allows one send at a time, so control messages and relay chunks take turns
    /// through this gate.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    /// <summary>
    /// Holds up to 32 parsed control messages. ReadLoop uses TryWrite, so a 33rd unread message
    /// fails the connection instead of waiting.
    /// </summary>
    private readonly System.Threading.Channels.Channel<JsonElement> controls =
        System.Threading.Channels.Channel.CreateBounded<JsonElement>(32);
    private Task? reader;
    private int disposed;

    /// <summary>
    /// Must finish before other members are used, since it starts the read loop. Plain ws is
    /// allowed only to a loopback host.
    /// </summary>
    public async Task Connect(Uri uri, CancellationToken ct)
    {
        if (uri.Scheme != "wss" && !(uri.Scheme == "ws" && uri.IsLoopback))
            throw new ArgumentException("协调服务器必须使用 wss:// 安全连接");
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        await socket.ConnectAsync(uri, ct);
        reader = ReadLoop();
    }

    private async Task ReadLoop()
    {
        Exception? failure = null;
        try
        {
            var buffer = new byte[16 * 1024];
            using var text = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer.AsMemory(), stop.Token);
                if (result.MessageType == WebSocketMessageType.Close) break;
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    // A binary frame that arrives while a text message is half assembled is a
                    // protocol error, because the two kinds must not interleave.
                    if (text.Length != 0) throw new IOException("协调消息帧无效");
                    // Each chunk is copied because the buffer is reused by the next receive.
                    await input.PushAsync(buffer.AsSpan(0, result.Count).ToArray(), stop.Token);
                    continue;
                }
                // The 8192-byte cap covers all fragments of one text message together.
                if (text.Length + result.Count > 8192) throw new IOException("协调消息过长");
                text.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                using var document = JsonDocument.Parse(text.ToArray());
                // Clone lets the element outlive the parsed document, which is disposed at the end
                // of this iteration.
                var root = document.RootElement.Clone();
                text.SetLength(0);
                // A server "error" message ends the loop, with its message text as the failure.
                if (root.TryGetProperty("type", out var type) && type.GetString() == "error")
                    throw new IOException(root.GetProperty("message").GetString());
                if (!controls.Writer.TryWrite(root)) throw new IOException("协调消息过多");
            }
        }
        catch (Exception ex) { failure = ex; }
        finally
        {
            // Whether the loop ends by close, error or cancellation, both the data pipe and the
            // control queue are closed so waiting readers wake. On a clean close, failure is null.
            input.End(failure);
            controls.Writer.TryComplete(failure);
        }
    }

    public async Task SendControl(object value, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        await sendGate.WaitAsync(ct);
        try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct); }
        finally { sendGate.Release(); }
    }

    /// <summary>
    /// Returns control messages in arrival order. Once the read loop has ended, waiting here throws
    /// the loop's failure, such as the coordinator's refusal, instead.
    /// </summary>
    public async Task<JsonElement> Control(CancellationToken ct)
    {
        try { return await controls.Reader.ReadAsync(ct); }
        catch (System.Threading.Channels.ChannelClosedException closed) when (closed.InnerException is { } failure)
        { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure); throw; }
    }
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) => input.Read(buffer, ct);
    /// <summary>
    /// Sends the data as binary messages of at most 16 KiB each, so 40 KiB goes out as 16, 16 and 8
    /// KiB. The gate is held for the whole write, so the chunks go out back to back.
    /// </summary>
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        await sendGate.WaitAsync(ct);
        try
        {
            while (!data.IsEmpty)
            {
                var length = Math.Min(16 * 1024, data.Length);
                await socket.SendAsync(data[..length], WebSocketMessageType.Binary, true, ct);
                data = data[length..];
            }
        }
        finally { sendGate.Release(); }
    }

    protected override void Dispose(bool disposing)
    {
        // The teardown runs once, even if Dispose is called again.
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            // Cancelling stop ends ReadLoop's pending receive. Ending input makes pending relay
            // reads fail rather than hang.
            stop.Cancel();
            socket.Abort();
            socket.Dispose();
            input.End(new IOException("协调连接已断开"));
        }
        base.Dispose(disposing);
    }
}

internal sealed class SmartLink : IStreamLink
{
    private readonly WebSocketWire wire = new();
    private readonly Action<string> log;
    private readonly CancellationTokenSource stop = new();
    private UdpClient? udp;
    private MultiplexLink? mux;
    private ReliableDatagramStream? reliable;
    private Task? receiving;
    /// <summary>
    /// room is the 16-byte room id and token the 32-byte coordinator access token. proof is the
    /// PIN-derived HMAC key for peer probes. Start fills all three.
    /// </summary>
    private byte[] room = [], token = [], proof = [];
    /// <summary>
    /// The peer's UDP endpoint from the last candidate message. The probe and receive loops read it
    /// without a lock.
    /// </summary>
    private IPEndPoint? peer;
    /// <summary>
    /// Set to 1 once a valid probe from the peer arrives. P2P is used only if this side saw one.
    /// </summary>
    private int reached;
    private int disposed;
    /// <summary>
    /// 0 for the creator and 1 for the joiner. It is written into probes so each side accepts only
    /// the other's.
    /// </summary>
    private byte role;

    private SmartLink(Action<string> log) => this.log = log;

    /// <summary>
    /// Returns only a fully negotiated link. On any failure, the partial link is disposed before
    /// the exception is rethrown.
    /// </summary>
    public static async Task<SmartLink> Connect(bool creator, string server, string access, SmartOffer? offer,
        string pin, LanInterface nic, bool forceRelay, Action<string> shareReady, Action<string> log, CancellationToken ct)
    {
        var link = new SmartLink(log) { role = creator ? (byte)0 : (byte)1 };
        try
        {
            await link.Start(creator, server, access, offer, pin, nic, forceRelay, shareReady, ct);
            return link;
        }
        catch
        {
            await link.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Shows a pairing placeholder until negotiation builds mux.
    /// </summary>
    public string PathName => mux?.PathName ?? "正在配对";

    private async Task Start(bool creator, string server, string access, SmartOffer? offer, string pin,
        LanInterface nic, bool forceRelay, Action<string> shareReady, CancellationToken ct)
    {
        // Negotiation is bounded by the caller's token, by disposal and by a 10-minute limit. This
        // source is disposed when Start returns, so the limit does not apply to the finished link.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, stop.Token);
        lifetime.CancelAfter(TimeSpan.FromMinutes(10));
        var cancel = lifetime.Token;
        // The creator connects to the server it was given. The joiner uses the server from the
        // offer, which Parse has already checked.
        var uri = new Uri(creator ? server : offer!.Server);
        await wire.Connect(uri, cancel);
        if (creator)
        {
            await wire.SendControl(new { type = "create", access, forceRelay }, cancel);
            // The first control reply must confirm the room. Its room id and token, plus the local
            // PIN, become the share code handed to shareReady.
            var created = await wire.Control(cancel);
            if (created.GetProperty("type").GetString() != "created") throw new IOException("协调服务器未创建房间");
            offer = new SmartOffer(2, uri.AbsoluteUri, created.GetProperty("room").GetString()!,
                created.GetProperty("token").GetString()!, pin);
            shareReady(offer.Encode());
            log("分享信息已生成，等待存档接入方；10 分钟内有效。");
        }
        else await wire.SendControl(new { type = "join", room = offer!.Room, token = offer.Token, forceRelay }, cancel);
        room = Convert.FromHexString(offer!.Room);
        token = SmartOffer.Decode(offer.Token);
        // Both sides derive the same key from the PIN and the room hex, so probes built without
        // the PIN fail verification.
        proof = HMACSHA256.HashData(Protocol.Pin(pin), Encoding.UTF8.GetBytes("LanPin UDP v2 " + offer.Room));
        // Cancelled when negotiation ends to stop the probe loop. The UDP receive loop runs on
        // stop instead, so it keeps feeding P2P data afterwards.
        using var negotiation = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        Task? sending = null;
        string? selected = null;
        try
        {
            // Handles peer, candidate and selected messages in any order and ignores other types.
            // Only selected ends the loop.
            while (selected is null)
            {
                var message = await wire.Control(cancel);
                var type = message.GetProperty("type").GetString();
                if (type == "peer")
                {
                    log(forceRelay ? "双方已配对，准备中继连接。" : "双方已配对，尝试 IPv4 UDP 打洞。");
                    if (!forceRelay)
                    {
                        // This is the coordinator's UDP endpoint for registering this socket.
                        // Non-IPv4 addresses, ports below 1024, the any address and first octets
                        // of 224 and above are always rejected. Loopback and private addresses are
                        // rejected only when the coordinator itself is not on loopback.
                        var target = IPAddress.Parse(message.GetProperty("udpHost").GetString()!);
                        var targetPort = message.GetProperty("udpPort").GetInt32();
                        if (target.AddressFamily != AddressFamily.InterNetwork || targetPort is < 1024 or > 65535)
                            throw new IOException("无效的协调 UDP 端点");
                        if (target.Equals(IPAddress.Any) || target.GetAddressBytes()[0] >= 224 ||
                            (!uri.IsLoopback && (IPAddress.IsLoopback(target) || Subnet.IsPrivate(Subnet.Number(target)))))
                            throw new IOException("协调服务返回了无效的 UDP 端点");
                        try
                        {
                            // Binds to the chosen interface on an ephemeral port. The receive loop
                            // starts before any probe goes out.
                            udp = new UdpClient(new IPEndPoint(nic.Address, 0));
                            receiving = ReceiveUdp();
                            sending = Probes(new IPEndPoint(target, targetPort), negotiation.Token);
                        }
                        catch (SocketException ex)
                        {
                            log("UDP 不可用，将尝试中继：" + ex.Message);
                            // If the socket cannot be created, this side asks the coordinator for
                            // the relay instead of failing.
                            await wire.SendControl(new { type = "fallback" }, cancel);
                        }
                    }
                }
                else if (type == "candidate")
                {
                    // The peer's endpoint may arrive before or after probing starts. The probe
                    // loop rereads peer on each round, so a late candidate is still picked up.
                    var remote = IPAddress.Parse(message.GetProperty("host").GetString()!);
                    var remotePort = message.GetProperty("port").GetInt32();
                    if (remote.AddressFamily != AddressFamily.InterNetwork || remotePort is < 1 or > 65535 ||
                        remote.Equals(IPAddress.Any) || remote.GetAddressBytes()[0] >= 224)
                        throw new IOException("无效的对端 UDP 候选");
                    peer = new IPEndPoint(remote, remotePort);
                }
                else if (type == "selected") selected = message.GetProperty("path").GetString();
            }
        }
        finally
        {
            // Stops the probe loop and waits for it, treating its cancellation or socket errors as
            // a normal end.
            negotiation.Cancel();
            if (sending is not null) { try { await sending; } catch (Exception ex) when (ex is OperationCanceledException or SocketException) { } }
        }
        // P2P needs both the coordinator's choice and a verified peer probe seen here. If p2p is
        // selected but this side never saw a probe, the code falls through and throws.
        if (selected == "p2p" && Volatile.Read(ref reached) != 0 && udp is not null && peer is not null)
        {
            // The reliable stream reuses the room id, probe key and role. It sends through the
            // same UDP socket to the verified peer, and ReceiveUdp feeds it data packets.
            reliable = new ReliableDatagramStream(room, proof, role, async (data, token) =>
                await udp.SendAsync(data, peer, token));
            mux = new MultiplexLink(reliable, creator, "IPv4 P2P");
            log("连接路径：IPv4 P2P，游戏数据不经过协调服务器转发。");
            return;
        }
        if (selected == "relay")
        {
            // Closing the UDP socket ends ReceiveUdp, and the WebSocket itself carries the
            // multiplexed stream.
            udp?.Dispose();
            udp = null;
            mux = new MultiplexLink(wire, creator, "加密中继");
            log("连接路径：加密中继；端到端 TLS/PIN 验证仍由两端完成。");
            return;
        }
        throw new IOException("双方没有确认可用的连接路径");
    }

    /// <summary>
    /// Builds a 45-byte packet: a 4-byte magic, the 16-byte room id at 4, the role at 20 and 8
    /// random bytes at 21. The first 16 bytes of an HMAC-SHA256 over bytes 0 to 28 follow at 29.
    /// </summary>
    private byte[] Probe(string magic, byte[] signingKey)
    {
        var packet = new byte[45];
        Encoding.ASCII.GetBytes(magic).CopyTo(packet, 0);
        room.CopyTo(packet, 4);
        packet[20] = role;
        RandomNumberGenerator.Fill(packet.AsSpan(21, 8));
        HMACSHA256.HashData(signingKey, packet.AsSpan(0, 29)).AsSpan(0, 16).CopyTo(packet.AsSpan(29));
        return packet;
    }

    /// <summary>
    /// Sends a peer probe signed with proof every 200 ms once peer is known. On every fifth round
    /// (i = 0, 5, 10 and so on), about once a second, it also sends an LPR2 probe signed with the
    /// access token to the coordinator. Runs until cancelled.
    /// </summary>
    private async Task Probes(IPEndPoint coordinator, CancellationToken ct)
    {
        for (var i = 0; ; i++)
        {
            if (i % 5 == 0) await udp!.SendAsync(Probe("LPR2", token), coordinator, ct);
            var target = peer;
            if (target is not null) await udp!.SendAsync(Probe("LPP2", proof), target, ct);
            await Task.Delay(200, ct);
        }
    }

    private async Task ReceiveUdp()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var result = await udp!.ReceiveAsync(stop.Token);
                var target = peer;
                // Only packets from the announced peer endpoint are examined; everything else,
                // including coordinator traffic, is dropped.
                if (target is null || !result.RemoteEndPoint.Equals(target)) continue;
                var packet = result.Buffer;
                // A probe counts only if it is 45 bytes with the LPP2 magic, this room, the
                // opposite role and a matching truncated MAC, compared in constant time. Other
                // packets with the LPD2 magic go to the reliable stream and are dropped while it
                // does not exist yet.
                if (packet.Length == 45 && packet.AsSpan(0, 4).SequenceEqual("LPP2"u8) &&
                    packet.AsSpan(4, 16).SequenceEqual(room) && packet[20] == 1 - role &&
                    CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(proof, packet.AsSpan(0, 29)).AsSpan(0, 16), packet.AsSpan(29)))
                {
                    // Only the first valid probe reports "punch" to the coordinator.
                    if (Interlocked.Exchange(ref reached, 1) == 0)
                    {
                        log("已收到对端认证打洞探测。");
                        await wire.SendControl(new { type = "punch" }, stop.Token);
                    }
                }
                else if (packet.Length >= 4 && packet.AsSpan(0, 4).SequenceEqual("LPD2"u8))
                    reliable?.Receive(packet);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
        { if (!stop.IsCancellationRequested && udp is not null) log("UDP 接收已结束：" + ex.Message); }
    }

    /// <summary>
    /// Connect returns only after mux is set, so these work on any link it returned.
    /// </summary>
    public Task<Stream> Open(CancellationToken ct) => mux!.Open(ct);
    public Task<Stream> Accept(CancellationToken ct) => mux!.Accept(ct);
    public async ValueTask DisposeAsync()
    {
        // The teardown runs once. mux goes first, then the reliable stream and the sockets. The
        // receive loop is awaited before the token and probe key are wiped.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stop.Cancel();
        if (mux is not null) await mux.DisposeAsync();
        reliable?.Dispose();
        udp?.Dispose();
        wire.Dispose();
        if (receiving is not null) { try { await receiving; } catch { } }
        CryptographicOperations.ZeroMemory(token);
        CryptographicOperations.ZeroMemory(proof);
    }
}
