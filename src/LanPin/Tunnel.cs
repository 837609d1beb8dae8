/*
 * Runs a built-in self-test of PIN handling, LAN announcement parsing, PIN-based mutual TLS
 * authentication, IPv4 multicast discovery and full proxying between two sessions, and writes a
 * report file. Run calls each step in order under one 60-second token. Each step records a PASS
 * line through Check, and any failing step throws and stops the run before the report is written.
 * EndToEnd connects an active and a passive Session to a local echo server that stands in for the
 * game, and to periodic announcements. It then sends random data through the proxy and compares it
 * byte for byte.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

namespace LanPin;

internal static class SelfTest
{
    /// <summary>
    /// Holds the PASS lines for one run; Run clears it so a repeated run does not carry over old
    /// lines.
    /// </summary>
    static readonly List<string> Results = new();

    /// <summary>
    /// Throws with the check name as the message, so only checks that passed are ever recorded.
    /// </summary>
    static void Check(bool condition, string name) { if (!condition) throw new(name); Results.Add("PASS " + name); }

    public static async Task Run()
    {
        Results.Clear();
        // Every step shares this token, so a hang anywhere ends the run with
        // OperationCanceledException after 60 seconds.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var ct = deadline.Token;
        // Sixteen bytes is 128 bits, so a new PIN must decode to exactly that length.
        Check(Protocol.Pin(Protocol.NewPin()).Length is 16, "PIN contains 128 random bits");
        // Only ArgumentException counts as a rejection; any other exception escapes and aborts the
        // run.
        bool rejectedShortPin = false; try { Protocol.Pin("123456"); } catch (ArgumentException) { rejectedShortPin = true; }
        Check(rejectedShortPin, "Short PIN rejected");
        // 覆盖 Minecraft Java 版真实 LAN 公告载荷解析（起游主机 IP 为 UDP 源地址）。
        Game? parsed = Discovery.Parse(Encoding.UTF8.GetBytes("[MOTD]Test world[/MOTD][AD]25565[/AD]"), IPAddress.Loopback);
        Check(parsed is not null && parsed.Port is 25565 && parsed.Motd == "Test world", "Java LAN announcement parsed");
        // 65536 is one past the largest TCP port, 65535, so Parse must return null.
        Check(Discovery.Parse(Encoding.UTF8.GetBytes("[MOTD]x[/MOTD][AD]65536[/AD]"), IPAddress.Loopback) is null, "Invalid game port rejected");
        // 只测试可观察错误：错 PIN、双方证书不一致（中间人 relay 防御）。
        await AuthTest(false, false, ct);
        // A random client PIN must make the authentication fail.
        await AuthTest(true, false, ct);
        // The client reports bytes [0, 1, 2] as the server certificate, so the certificate binding
        // cannot match.
        await AuthTest(false, true, ct);
        using (var udp = new UdpClient(AddressFamily.InterNetwork))
        {
            // Address reuse lets this test socket bind port 4445 alongside any other local
            // listener on that port.
            udp.ExclusiveAddressUse = false;
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 4445));
            udp.JoinMulticastGroup(Discovery.Group, IPAddress.Loopback);
            await Discovery.Announce(new("virtual-test-loopback", IPAddress.Loopback, IPAddress.Parse("255.0.0.0")), "virtual-world", 25565, ct);
            // Gives up after five seconds if no announcement arrives, instead of waiting for the
            // 60-second deadline.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(5000);
            var packet = await udp.ReceiveAsync(timeout.Token);
            Check(Discovery.Parse(packet.Buffer, packet.RemoteEndPoint.Address)?.Motd == "virtual-world", "Real IPv4 multicast discovery on simulated LAN");
        }

        // IPv6 是默认优先路径。
        await EndToEnd(ct, IPAddress.IPv6Loopback, false);
        await EndToEnd(ct, IPAddress.Loopback, false);
        // 备用 IPv4-only 隧道同样加密认证并代理真实 TCP。
        await EndToEnd(ct, IPAddress.Loopback, ipv4Only: true);
        // The report is written next to the executable and only after every check has passed.
        await File.WriteAllTextAsync(Path.Combine(AppContext.BaseDirectory, "self-test-result.txt"),
            $"LanPin virtual network test\nUTC: {DateTime.UtcNow:O}\nRuntime: {RuntimeInformation.FrameworkDescription}\nTopology: IPv6 / dual-stack IPv4 / IPv4-only TLS -> simulated Java TCP server 127.0.0.1\n" +
            string.Join("\n", Results) + "\nLimit: no real Minecraft client or two-host Internet test was performed.\n", ct);
    }

    /// <summary>
    /// Runs the server and client ends at the same time over IPv6 loopback, using listener port 0
    /// to get a free port. A failure is expected exactly when wrongPin or wrongBinding is set;
    /// AuthenticationException from either end counts as that failure.
    /// </summary>
    static async Task AuthTest(bool wrongPin, bool wrongBinding, CancellationToken ct)
    {
        using var cert = Protocol.Certificate();
        var pin = RandomNumberGenerator.GetBytes(16);
        var listener = new TcpListener(IPAddress.IPv6Loopback, 0);
        listener.Start();
        try
        {
            Task server = ServeAsync(), connect = ConnectAsync();
            bool failed = false;
            try
            {
                await Task.WhenAll(server, connect);
            }
            catch (AuthenticationException ex)
            {
                failed = true;
                // An authentication failure in the case meant to succeed is rethrown with its
                // details.
                if (!wrongPin && !wrongBinding) throw new("TLS failed: " + ex, ex);
            }
            Check(failed == (wrongPin || wrongBinding), wrongPin ? "Wrong PIN rejected by TLS peers" : wrongBinding ? "Certificate binding mismatch rejected (MITM relay defense)" : "Correct PIN mutual authentication over real IPv6 TLS");

            async Task ServeAsync()
            {
                using var accepted = await listener.AcceptTcpClientAsync(ct);
                using var tls = new SslStream(accepted.GetStream());
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                { ServerCertificate = cert, EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 }, ct);
                await Protocol.Authenticate(tls, pin, true, cert.RawData, ct);
            }
            async Task ConnectAsync()
            {
                using var client = new TcpClient(AddressFamily.InterNetworkV6);
                await client.ConnectAsync(IPAddress.IPv6Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, ct);
                // The callback accepts any server certificate, so whether the peer is accepted
                // depends only on Protocol.Authenticate.
                using var tls = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "test", EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 }, ct);
                // The server binds its own certificate bytes and the client binds the certificate
                // it saw, so the two values match unless wrongBinding replaces them.
                await Protocol.Authenticate(tls, wrongPin ? RandomNumberGenerator.GetBytes(16) : pin, false, wrongBinding ? [0, 1, 2] : tls.RemoteCertificate!.GetRawCertData(), ct);
            }
        }
        finally { listener.Stop(); }
    }

    /// 通过给定的主动/被动链路运行端到端测试。
    public static Task ThroughLink(IStreamLink active, IStreamLink passive, CancellationToken ct) => EndToEnd(ct, IPAddress.Loopback, false, _ => Task.FromResult(active), _ => Task.FromResult(passive));

    static async Task EndToEnd(CancellationToken ct, IPAddress peerAddress, bool ipv4Only,
        Func<CancellationToken, Task<IStreamLink>>? makeActive = null, Func<CancellationToken, Task<IStreamLink>>? makePassive = null)
    {
        var gameServer = new TcpListener(IPAddress.Loopback, 0);
        gameServer.Start();
        // Opening and then stopping a listener on port 0 yields a free port that Share can bind
        // afterwards.
        var temp = new TcpListener(peerAddress, 0); temp.Start(); // 取得真实可用端口。
        int port = ((IPEndPoint)temp.LocalEndpoint).Port; temp.Stop();

        ConcurrentQueue<string> trace = new();
        TaskCompletionSource<IPEndPoint> mapped = new(TaskCreationOptions.RunContinuationsAsynchronously);
        LanInterface nic = new("virtual-test-loopback", IPAddress.Loopback, IPAddress.Parse("255.0.0.0"));
        Session active = makeActive is null ? new Session(trace.Enqueue, text =>
        {
            var landing = text.Split('→')[1].Split('（')[0].Trim();
            if (IPEndPoint.TryParse(landing, out IPEndPoint? endpoint)) mapped.TrySetResult(endpoint);
        }, null) : new Session(trace.Enqueue, text =>
        {
            var landing = text.Split('→')[1].Split('（')[0].Trim();
            if (IPEndPoint.TryParse(landing, out IPEndPoint? endpoint)) mapped.TrySetResult(endpoint);
        }, null, makeActive);
        // The passive side's status text is not needed, so it is ignored.
        Session passive = makePassive is null ? new Session(trace.Enqueue, _ => { }, null) : new Session(trace.Enqueue, _ => { }, null, makePassive);
        string pin = Protocol.NewPin();
        Task activeTask = active.Share(pin, port, nic, ipv4Only);
        int targetPort = ((IPEndPoint)gameServer.LocalEndpoint).Port;
        // Both sessions use the same PIN and port; the passive side dials peerAddress.
        Task passiveTask = passive.Join(peerAddress.ToString(), pin, port, nic);
        // Cancelled in finally to stop the echo and announcement loops.
        using var servers = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A normal Minecraft client may keep its proxy connection open for
        // a long time, or a game-side listener may stop. Stopping the proxy
        // must wake its copy loop instead of waiting for another byte.
        var echoes = new List<Task>();
        async Task EchoLoop()
        {
            try
            {
                while (!servers.IsCancellationRequested)
                {
                    var accepted = await gameServer.AcceptTcpClientAsync(servers.Token);
                    echoes.Add(Echo(accepted));
                }
            }
            catch (OperationCanceledException) { }
            async Task Echo(TcpClient accepted)
            {
                using (accepted)
                {
                    var stream = accepted.GetStream();
                    var bytes = new byte[8192];
                    int count;
                    // Echoing ends when the proxy closes the connection, which makes the read
                    // return 0, or when servers is cancelled.
                    while ((count = await stream.ReadAsync(bytes, servers.Token)) > 0)
                        await stream.WriteAsync(bytes.AsMemory(0, count), servers.Token);
                }
            }
        }
        Task echoLoop = EchoLoop();
        IPEndPoint? localEndpoint = null;

        // The game-side helper is intentionally passive. Discovery, not a
        // manually entered world port number, starts both proxy directions.
        async Task Advertise()
        {
            while (!servers.IsCancellationRequested)
            {
                await Discovery.Announce(nic, "virtual-world", targetPort, servers.Token);
                await Task.Delay(500, servers.Token);
            }
        }
        Task advertise = Advertise();
        try
        {
            // Waits up to 15 seconds for the active side to report its local endpoint.
            localEndpoint = await mapped.Task.WaitAsync(TimeSpan.FromSeconds(15), ct);
            Check(true, "Automatic discovery -> passive control channel -> active proxy, without manual target");
            Check(localEndpoint.Address.Equals(IPAddress.Loopback), "Remote world mapped to active-side local TCP listener");

            // Each player sends 1048576 random bytes, so four players move 4 MiB.
            async Task OnePlayer(int index)
            {
            using var client = new TcpClient(AddressFamily.InterNetwork);
            await client.ConnectAsync(localEndpoint, ct);
            var sent = RandomNumberGenerator.GetBytes(1048576);
            var received = new byte[sent.Length];
            var stream = client.GetStream();
            // The write starts before the read so echoed bytes are drained while sending.
            // Otherwise the buffers on both ends could fill and block both writers.
            var write = stream.WriteAsync(sent, ct).AsTask();
            await stream.ReadExactlyAsync(received, ct);
            await write;
            if (!sent.AsSpan().SequenceEqual(received)) throw new($"Data mismatch for player {index}");
            }
            await Task.WhenAll(Enumerable.Range(0, 4).Select(OnePlayer));
            Check(true, "Four concurrent game connections, 4 MiB round-trip, exact byte comparison");
        }
        catch (Exception ex)
        {
            // Adds the collected session trace to the message, to show how far the sessions got.
            throw new Exception(ex.Message + "\n" + string.Join("\n", trace), ex);
        }
        finally { servers.Cancel(); gameServer.Stop(); await passive.DisposeAsync(); await active.DisposeAsync(); try { await passiveTask; } catch { } try { await activeTask; } catch { } try { await advertise; } catch (OperationCanceledException) { } try { await echoLoop; await Task.WhenAll(echoes); } catch (OperationCanceledException) { } catch (IOException) when (servers.IsCancellationRequested) { } }

        // Binding the shared port and the proxy endpoint again succeeds only if cleanup released
        // them; Start throws otherwise.
        TcpListener reusable = new(peerAddress, port);
        reusable.Start();
        reusable.Stop();
        TcpListener proxyReusable = new(localEndpoint);
        proxyReusable.Start();
        proxyReusable.Stop();
        Check(true, $"Stop releases {peerAddress.AddressFamily} listener and game proxy (IPv4-only={ipv4Only})");
    }
}

/// <summary>
/// Only Type is required; Id and Target default to empty strings and Game to null.
/// </summary>
internal record Message(string Type, string Id = "", Game? Game = null, string Target = "");

internal record WorldNotice(string Key, string Title, string Host, int Port, bool Available);
