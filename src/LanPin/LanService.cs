using System.Buffers.Binary;
using static System.Convert;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace LanPin;

internal static class Discovery
{
    /// <summary>
    /// Loops until cancelled, passing each parsed announcement from the adapter's subnet to onGame;
    /// onGame is awaited, so a slow handler delays the next receive.
    /// </summary>
    public static async Task Listen(LanInterface nic, Func<Game, Task> onGame, CancellationToken ct)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.ExclusiveAddressUse = false; // 允许多个实例同时监听同一端口
        // Address reuse must be set before Bind to take effect.
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 4445));
        udp.JoinMulticastGroup(Group, nic.Address);
        while (!ct.IsCancellationRequested)
        {
            var r = await udp.ReceiveAsync(ct);
            if (!nic.Contains(r.RemoteEndPoint.Address))
                continue;
            if (Parse(r.Buffer, r.RemoteEndPoint.Address) is { } g)
                await onGame(g); // 解析失败（游戏协议升级、非游戏来源）静默丢弃，不影响发现
        }
    }

    /// <summary>
    /// Sends a single announcement and returns; repeating it is left to the caller.
    /// </summary>
    public static async Task Announce(LanInterface nic, string motd, int port, CancellationToken ct)
    {
        using var udp = new UdpClient(new IPEndPoint(nic.Address, 0));
        udp.MulticastLoopback = true;
        // A TTL of 1 keeps the packet on the local segment, and loopback lets listeners on this
        // machine see it too.
        udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
        udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
            nic.Address.GetAddressBytes());
        var payload = Encoding.UTF8.GetBytes($"[MOTD]{motd}[/MOTD][AD]{port}[/AD]");
        await udp.SendAsync(payload, new IPEndPoint(Group, 4445), ct);
    }

    // ---- 单元操作 ----

    public static readonly IPAddress Group = IPAddress.Parse("224.0.2.60");

    public static Game? Parse(byte[] packet, IPAddress source)
    {
        if (packet.Length > 2048)
            return null;
        // The lazy group with Singleline lets the MOTD span lines and stop at the first [/MOTD],
        // while the anchors reject extra text.
        var m = Regex.Match(Encoding.UTF8.GetString(packet),
            @"^\[MOTD\](.*?)\[/MOTD\]\[AD\]([0-9]{1,5})\[/AD\]$", RegexOptions.Singleline);
        // Five digits can still exceed 65535, so the range check follows the regex; port 0 is
        // rejected too.
        if (!m.Success || !int.TryParse(m.Groups[2].Value, out var port) || port is < 1 or > 65535)
            return null;
        // 对端可能异常，标签冲突简单替换
        var motd = m.Groups[1].Value.Replace("[", "(").Replace("]", ")");
        // The cap is applied after bracket replacement, so it counts the replaced text.
        if (motd.Length > 256)
            motd = motd[..256];
        return new Game($"{source}:{port}", motd, source.ToString(), port);
    }
}

// ---- 鉴权（PIN 认证） ----

internal static class Protocol
{
    /// <summary>
    /// Sixteen random bytes give 32 uppercase hex digits, joined as four groups of eight with
    /// dashes.
    /// </summary>
    public static string NewPin() => string.Join("-",
        from c in ToHexString(RandomNumberGenerator.GetBytes(PinBytes)).Chunk(8)
        select new string(c));

    /// <summary>
    /// Accepts the NewPin form with dashes or spaces in any letter case; FromHexString throws
    /// FormatException if a remaining character is not hex.
    /// </summary>
    public static byte[] Pin(string pin)
    {
        var bytes = pin.Replace("-", "").Replace(" ", "").Trim();
        if (bytes.Length != 32)
            throw new ArgumentException("PIN 应为 32 位十六进制字符（可含分隔横线）");
        return FromHexString(bytes);
    }

    // ---- PIN 认证（双向 HMAC proof，绑定 TLS 证书指纹与双方随机数） ----

    private const int PinBytes = 16;

    public static X509Certificate2 Certificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=LanPin ephemeral", key, HashAlgorithmName.SHA256);
        // Validity starts five minutes back, so a peer whose clock runs slightly behind does not
        // reject the certificate as not yet valid.
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5),
            DateTimeOffset.UtcNow.AddDays(1));
        // SslStream on Windows needs a certificate with a stored rather than ephemeral key, so the
        // certificate is round-tripped through PFX bytes, which are wiped once loaded.
        var pfx = cert.Export(X509ContentType.Pfx);
        try
        {
            return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.UserKeySet);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pfx);
        }
    }

    /// <summary>
    /// The role byte (1 for server, 2 for client) makes each side's proof differ, so a proof echoed
    /// back never passes as the peer's.
    /// </summary>
    private static byte[] Proof(byte[] pin, byte role, byte[] binding, byte[] a, byte[] b) =>
        HMACSHA256.HashData(pin, new byte[] { 1, role }
            .Concat(binding).Concat(a).Concat(b).ToArray());

    /// <summary>PIN 鉴权：交换双方随机数，双向 HMAC proof，绑定 TLS 证书指纹与双方随机数。</summary>
    public static async Task Authenticate(SslStream stream, byte[] pin, bool server, byte[] certificate,
        CancellationToken ct)
    {
        var local = RandomNumberGenerator.GetBytes(32);
        var remote = new byte[32];
        await stream.WriteAsync(local, ct);
        await stream.ReadExactlyAsync(remote, ct);
        // Both ends order the nonces as (server's, client's), so both hash the same bytes.
        var (a, b) = server ? (local, remote) : (remote, local);
        // Proofs match only if both ends hash identical certificate bytes.
        var binding = SHA256.HashData(certificate);
        // Each side sends before reading, so neither blocks waiting on the other; the 32-byte
        // HMAC-SHA256 output fits the fixed-size read.
        await stream.WriteAsync(Proof(pin, server ? (byte)1 : (byte)2, binding, a, b), ct);
        var received = new byte[32];
        await stream.ReadExactlyAsync(received, ct);
        // A constant-time comparison does not reveal how many leading bytes matched.
        if (!CryptographicOperations.FixedTimeEquals(received,
                Proof(pin, server ? (byte)2 : (byte)1, binding, a, b)))
            throw new AuthenticationException("PIN 不匹配或连接验证失败");
    }

    // ---- 游戏数据流分帧（u16 大端长度前缀） ----

    public static async Task WriteFrame(Stream s, ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        // Zero is refused to match ReadFrame, which treats an empty frame as an error, and the
        // upper bound keeps the length inside the u16 prefix.
        if (bytes.Length is < 1 or > 65535)
            throw new IOException("帧长度无效");
        var length = new byte[2];
        // For example, a 300-byte payload gets the header bytes 01 2C.
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)bytes.Length);
        await s.WriteAsync(length, ct);
        await s.WriteAsync(bytes, ct);
    }

    public static async Task<byte[]> ReadFrame(Stream s, CancellationToken ct)
    {
        var header = new byte[2];
        // A stream that ends mid-header or mid-payload makes ReadExactlyAsync throw
        // EndOfStreamException.
        await s.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadUInt16BigEndian(header);
        if (length == 0)
            throw new IOException("空帧");
        var data = new byte[length];
        await s.ReadExactlyAsync(data, ct);
        return data;
    }
}
