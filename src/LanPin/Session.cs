/*
 * One end of a tunnel. Share listens on the shared port (or takes the given link), proves the PIN
 * over TLS and maps each world the peer offers to a 127.0.0.1 listener whose players it carries
 * over new link streams. Join dials, proves the PIN, finds LAN games with Discovery.Listen, offers
 * them as Message frames on a control stream it opens, and connects each stream the peer opens to
 * its game. Both end when the link ends or the session is disposed, which releases every port.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace LanPin;

internal sealed class Session(Action<string> trace, Action<string> status, Action<WorldNotice>? onWorld = null,
    Func<CancellationToken, Task<IStreamLink>>? makeLink = null) : IAsyncDisposable
{
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Links in the order they were made: a given link first, then the TLS link over it. They are
    /// disposed newest first.
    /// </summary>
    private readonly ConcurrentStack<IAsyncDisposable> links = new();
    /// <summary>Share side: the local listener of each mapped world, by world key.</summary>
    private readonly ConcurrentDictionary<string, TcpListener> worlds = new();
    /// <summary>Join side: the LAN games offered to the peer, by key.</summary>
    private readonly ConcurrentDictionary<string, Game> games = new();
    private TcpListener? listener;
    private int disposed;

    public async Task Share(string pin, int port, LanInterface nic, bool ipv4Only)
    {
        var key = Protocol.Pin(pin);
        var ct = stop.Token;
        var connected = false;
        using var certificate = Protocol.Certificate();
        try
        {
            MultiplexLink link;
            if (makeLink is null)
            {
                listener = DirectListener.Start(port, ipv4Only);
                status($"等待朋友接入 → 端口 {port}（{(ipv4Only ? "仅 IPv4" : "IPv6 / IPv4")}）");
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync(ct);
                    try
                    {
                        link = await Secure(client.GetStream(), key, certificate, Direct(client.Client.RemoteEndPoint, ipv4Only), ct);
                        break;
                    }
                    catch (Exception ex) when (ex is AuthenticationException or IOException)
                    {
                        // A failed attempt, such as a wrong PIN, leaves the port open for the friend.
                        client.Dispose();
                        trace("拒绝接入：" + ex.Message);
                    }
                }
                listener.Stop();
            }
            else
            {
                status("等待朋友接入 → 协调服务器（等待配对）");
                var outer = Own(await makeLink(ct));
                link = await Secure(await outer.Accept(ct), key, certificate, outer.PathName, ct);
            }
            Connected(link);
            connected = true;
            var control = await link.Accept(ct);
            while (true)
            {
                var message = Read(await Protocol.ReadFrame(control, ct));
                if (message is { Type: "world", Game: { } game }) Map(link, game, ct);
            }
        }
        // Once connected, however the link ends is a normal end; before that only disposal is.
        catch (Exception ex) when (connected || stop.IsCancellationRequested)
        {
            trace("分享结束：" + ex.Message);
        }
        finally { await Ended(); }
    }

    public async Task Join(string host, string pin, int port, LanInterface nic)
    {
        var key = Protocol.Pin(pin);
        var ct = stop.Token;
        var connected = false;
        try
        {
            MultiplexLink link;
            if (makeLink is null)
            {
                var client = new TcpClient();
                try
                {
                    await client.ConnectAsync(host, port, ct);
                    link = await Secure(client.GetStream(), key, null, Direct(client.Client.RemoteEndPoint, false), ct);
                }
                catch { client.Dispose(); throw; }
            }
            else
            {
                var outer = Own(await makeLink(ct));
                link = await Secure(await outer.Open(ct), key, null, outer.PathName, ct);
            }
            Connected(link);
            connected = true;
            var control = await link.Open(ct);
            // Discovery runs until the link ends, which the accept loop reports by cancelling it.
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var accepting = Task.Run(async () =>
            {
                try { while (true) _ = Connect(await link.Accept(ct), ct); }
                finally { ended.Cancel(); }
            });
            try { await Discovery.Listen(nic, game => Offer(control, game, ended.Token), ended.Token); }
            catch (OperationCanceledException) when (ended.IsCancellationRequested) { }
            await accepting;
        }
        catch (Exception ex) when (connected || stop.IsCancellationRequested)
        {
            trace("加入结束：" + ex.Message);
        }
        finally { await Ended(); }
    }

    /// <summary>
    /// Runs TLS over the transport (as server when a certificate is given) and proves the PIN bound
    /// to that certificate, then carries the streams over it. The sharing side creates the link,
    /// as SmartLink's creator does.
    /// </summary>
    private async Task<MultiplexLink> Secure(Stream transport, byte[] pin, X509Certificate2? certificate, string path,
        CancellationToken ct)
    {
        // The callback accepts any certificate: the peer is accepted only through the PIN proof.
        var tls = new SslStream(transport, false, (_, _, _, _) => true);
        try
        {
            if (certificate is not null)
            {
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                { ServerCertificate = certificate, EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 }, ct);
                await Protocol.Authenticate(tls, pin, true, certificate.RawData, ct);
            }
            else
            {
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                { TargetHost = "lanpin", EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 }, ct);
                await Protocol.Authenticate(tls, pin, false, tls.RemoteCertificate!.GetRawCertData(), ct);
            }
        }
        catch { await tls.DisposeAsync(); throw; }
        return Own(new MultiplexLink(tls, certificate is not null, path));
    }

    private static string Direct(EndPoint? remote, bool ipv4Only) =>
        ipv4Only ? "IPv4-only 直连"
        : remote is IPEndPoint { Address: { AddressFamily: AddressFamily.InterNetworkV6, IsIPv4MappedToIPv6: false } }
            ? "IPv6 直连" : "IPv4 直连";

    /// <summary>
    /// Keeps a link for disposal; one that arrives after the session was disposed is disposed at
    /// once.
    /// </summary>
    private T Own<T>(T link) where T : IAsyncDisposable
    {
        links.Push(link);
        if (Volatile.Read(ref disposed) != 0) { _ = link.DisposeAsync(); throw new OperationCanceledException(); }
        return link;
    }

    private void Connected(MultiplexLink link)
    {
        trace("PIN 验证通过：" + link.PathName);
        status($"已安全连接 → {link.PathName}（PIN 已验证）");
    }

    private static Message Read(byte[] frame) =>
        JsonSerializer.Deserialize<Message>(frame) ?? throw new IOException("控制消息无效");

    /// <summary>
    /// Share side: the first offer of a world opens a local listener for it; repeats are ignored.
    /// </summary>
    private void Map(MultiplexLink link, Game game, CancellationToken ct)
    {
        if (worlds.ContainsKey(game.Key)) return;
        var local = new TcpListener(IPAddress.Loopback, 0);
        local.Start();
        worlds[game.Key] = local;
        var endpoint = (IPEndPoint)local.LocalEndpoint;
        _ = Serve(local, link, game.Key, ct);
        trace($"世界 {game.Motd} 映射到 {endpoint}");
        status($"世界 → {endpoint}（{game.Motd}）");
        onWorld?.Invoke(new WorldNotice(game.Key, game.Motd, endpoint.Address.ToString(), endpoint.Port, true));
    }

    private async Task Serve(TcpListener local, MultiplexLink link, string key, CancellationToken ct)
    {
        try { while (true) _ = Player(await local.AcceptTcpClientAsync(ct), link, key, ct); }
        catch (Exception ex) { trace("世界监听结束：" + ex.Message); }
    }

    private async Task Player(TcpClient client, MultiplexLink link, string key, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                await using var tunnel = await link.Open(ct);
                await Protocol.WriteFrame(tunnel, JsonSerializer.SerializeToUtf8Bytes(new Message("connect", Target: key)), ct);
                await Pipe(client, tunnel, ct);
            }
            catch (Exception ex) { trace("玩家连接结束：" + ex.Message); }
        }
    }

    /// <summary>
    /// Join side: offers each newly found game once. Discovery awaits this, so control frames never
    /// overlap.
    /// </summary>
    private async Task Offer(Stream control, Game game, CancellationToken ct)
    {
        if (!games.TryAdd(game.Key, game)) return;
        await Protocol.WriteFrame(control, JsonSerializer.SerializeToUtf8Bytes(new Message("world", game.Key, game)), ct);
        trace($"发现世界 {game.Motd}（{game.Key}）");
        onWorld?.Invoke(new WorldNotice(game.Key, game.Motd, game.Host, game.Port, true));
    }

    private async Task Connect(Stream tunnel, CancellationToken ct)
    {
        await using (tunnel)
        {
            try
            {
                var message = Read(await Protocol.ReadFrame(tunnel, ct));
                // Only games found on this LAN are dialled, never an address the peer names.
                if (message.Type != "connect" || !games.TryGetValue(message.Target, out var game))
                    throw new IOException("对方请求了未知的世界");
                using var client = new TcpClient();
                await client.ConnectAsync(game.Host, game.Port, ct);
                await Pipe(client, tunnel, ct);
            }
            catch (Exception ex) { trace("游戏连接结束：" + ex.Message); }
        }
    }

    /// <summary>
    /// Whichever direction ends first ends both, so a closed player or game never leaves the other
    /// copy waiting.
    /// </summary>
    private static async Task Pipe(TcpClient client, Stream tunnel, CancellationToken ct)
    {
        var local = client.GetStream();
        await Task.WhenAny(local.CopyToAsync(tunnel, ct), tunnel.CopyToAsync(local, ct));
    }

    /// <summary>
    /// A session serves one connection, so its end disposes it and reports every world as gone.
    /// </summary>
    private async Task Ended()
    {
        await DisposeAsync();
        // The world listeners are stopped here too: a disposal that is still running may have
        // reached this end through its cancellation before it stopped them.
        foreach (var local in worlds.Values) local.Stop();
        foreach (var key in worlds.Keys.Concat(games.Keys)) onWorld?.Invoke(new WorldNotice(key, "", "", 0, false));
        worlds.Clear();
        games.Clear();
        status("连接已断开 → 会话结束（可重新开始）");
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Ports are released before cancelling, whose continuations may run inline, so a caller
        // can bind them again right after.
        listener?.Stop();
        foreach (var local in worlds.Values) local.Stop();
        stop.Cancel();
        while (links.TryPop(out var link))
        {
            try { await link.DisposeAsync(); } catch (Exception ex) { trace("关闭链路：" + ex.Message); }
        }
    }
}
