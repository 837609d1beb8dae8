/*
 * Stand-in for the real LanPin coordinator service, which can't be had here. It speaks only what
 * SmartLink uses: rooms created with an access code and joined with a room id and token over
 * WebSocket, LPR2 UDP probes that reveal each member's endpoint to the other, the p2p/relay choice,
 * and relaying binary frames. Everything binds to 127.0.0.1.
 */
namespace LanPin.Stubs;

using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public sealed class CoordinatorServer : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly UdpClient udp;
    private readonly byte[] access;
    private readonly TimeSpan selectTimeout;
    private readonly Action<string> log;
    private readonly ConcurrentDictionary<string, Room> rooms = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource stop = new();
    private Task udpLoop = Task.CompletedTask;

    public Uri Uri { get; private set; } = null!;
    public int UdpPort => ((IPEndPoint)udp.Client.LocalEndPoint!).Port;

    private CoordinatorServer(WebApplication app, UdpClient udp, string access, TimeSpan selectTimeout, Action<string> log)
    {
        this.app = app;
        this.udp = udp;
        this.access = Encoding.UTF8.GetBytes(access);
        this.selectTimeout = selectTimeout;
        this.log = log;
    }

    /// <summary>Port 0 picks free ports, which is what tests want.</summary>
    public static async Task<CoordinatorServer> StartAsync(string access, int port = 0, int udpPort = 0,
        TimeSpan? selectTimeout = null, Action<string>? log = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var server = new CoordinatorServer(app, new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort)),
            access, selectTimeout ?? TimeSpan.FromSeconds(5), log ?? (_ => { }));
        app.UseWebSockets();
        app.Run(async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await server.Serve(new Member(socket), context.RequestAborted);
        });
        await app.StartAsync();
        server.Uri = new Uri(app.Urls.First().Replace("http://", "ws://").TrimEnd('/') + "/");
        server.udpLoop = server.ReceiveUdp();
        return server;
    }

    private async Task Serve(Member me, CancellationToken aborted)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(aborted, me.Cancel.Token, stop.Token);
        Room? room = null;
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await me.Socket.ReceiveAsync(buffer.AsMemory(), cancel.Token);
                if (result.MessageType == WebSocketMessageType.Close) break;
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    // Message boundaries carry no meaning to SmartLink's byte pipe, so each chunk goes
                    // on as its own complete message and can never split a control message.
                    if (room?.Other(me) is { } other)
                        await other.Send(buffer.AsMemory(0, result.Count), WebSocketMessageType.Binary);
                    continue;
                }
                if (text.Length + result.Count > 8192) { await me.Error("message too long"); break; }
                text.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                using var document = JsonDocument.Parse(text.ToArray());
                text.SetLength(0);
                var message = document.RootElement;
                var type = message.GetProperty("type").GetString();
                if (room is null)
                {
                    room = type switch { "create" => Create(me, message), "join" => Join(me, message), _ => null };
                    if (room is null) { await me.Error(me.Refusal ?? "expected create or join"); break; }
                    if (me.Role == 0)
                        await me.SendJson(new { type = "created", room = room.Id, token = room.TokenText });
                    else await Paired(room);
                }
                else if (type == "punch") { if (room.Punch(me.Role)) await Select(room, "p2p"); }
                else if (type == "fallback") await Select(room, "relay");
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException
            or KeyNotFoundException or InvalidOperationException or FormatException) { }
        finally
        {
            if (room is not null) await End(room);
            await me.Close();
        }
    }

    private Room? Create(Member me, JsonElement message)
    {
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(message.GetProperty("access").GetString() ?? ""), access))
        {
            me.Refusal = "wrong access code";
            return null;
        }
        var room = new Room(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), RandomNumberGenerator.GetBytes(32))
            { ForceRelay = message.GetProperty("forceRelay").GetBoolean() };
        room.Members[0] = me;
        rooms[room.Id] = room;
        log($"room {room.Id} created");
        return room;
    }

    private Room? Join(Member me, JsonElement message)
    {
        if (!rooms.TryGetValue(message.GetProperty("room").GetString() ?? "", out var room))
        {
            me.Refusal = "unknown room";
            return null;
        }
        // The token is the only secret a joiner holds, so compare it without leaking timing.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(message.GetProperty("token").GetString() ?? ""),
                Encoding.UTF8.GetBytes(room.TokenText)))
        {
            me.Refusal = "bad room token";
            return null;
        }
        var forceRelay = message.GetProperty("forceRelay").GetBoolean();
        lock (room)
        {
            if (room.Members[1] is not null || room.Ended.IsCancellationRequested) { me.Refusal = "room is full"; return null; }
            me.Role = 1;
            room.Members[1] = me;
            room.ForceRelay |= forceRelay;
        }
        log($"room {room.Id} joined");
        return room;
    }

    private async Task Paired(Room room)
    {
        // "peer" goes to the creator first and is fully sent before anything else can reach it.
        foreach (var member in room.Members)
            await member!.SendJson(new { type = "peer", udpHost = "127.0.0.1", udpPort = UdpPort });
        if (room.ForceRelay) { await Select(room, "relay"); return; }
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(selectTimeout, room.Ended.Token); }
            catch (OperationCanceledException) { return; }
            await Select(room, "relay");
        });
    }

    private async Task Select(Room room, string path)
    {
        lock (room)
        {
            if (room.Selected is not null || room.Members[1] is null) return;
            room.Selected = path;
        }
        log($"room {room.Id} selected {path}");
        foreach (var member in room.Members) await member!.SendJson(new { type = "selected", path });
    }

    private async Task End(Room room)
    {
        if (room.Ended.IsCancellationRequested) return;
        room.Ended.Cancel();
        rooms.TryRemove(room.Id, out _);
        log($"room {room.Id} ended");
        foreach (var member in room.Members) if (member is not null) await member.Close();
    }

    private async Task ReceiveUdp()
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try { result = await udp.ReceiveAsync(stop.Token); }
            catch (SocketException) { continue; }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { return; }
            var packet = result.Buffer;
            if (packet.Length != 45 || !packet.AsSpan(0, 4).SequenceEqual("LPR2"u8) || packet[20] > 1 ||
                !rooms.TryGetValue(Convert.ToHexStringLower(packet.AsSpan(4, 16)), out var room) ||
                !CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(room.Token, packet.AsSpan(0, 29)).AsSpan(0, 16), packet.AsSpan(29)))
                continue;
            var role = packet[20];
            Member? other;
            lock (room)
            {
                // After selection nobody reads candidates any more; unread ones would only fill
                // SmartLink's small control queue.
                if (room.Selected is not null || result.RemoteEndPoint.Equals(room.Endpoints[role])) continue;
                room.Endpoints[role] = result.RemoteEndPoint;
                other = room.Members[1 - role];
            }
            if (other is not null)
                await other.SendJson(new { type = "candidate", host = result.RemoteEndPoint.Address.ToString(), port = result.RemoteEndPoint.Port });
        }
    }

    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        udp.Dispose();
        await udpLoop;
        foreach (var room in rooms.Values) await End(room);
        await app.StopAsync();
        await app.DisposeAsync();
    }

    private sealed class Room(string id, byte[] token)
    {
        public readonly string Id = id;
        public readonly byte[] Token = token;
        public readonly string TokenText = Base64Url.EncodeToString(token);
        public readonly Member?[] Members = new Member?[2];
        public readonly IPEndPoint?[] Endpoints = new IPEndPoint?[2];
        public readonly CancellationTokenSource Ended = new();
        private readonly bool[] punched = new bool[2];
        public bool ForceRelay;
        public string? Selected;

        public Member? Other(Member me) => Members[1 - me.Role];

        /// <summary>True once both members have seen each other's probes.</summary>
        public bool Punch(byte role)
        {
            lock (this) { punched[role] = true; return punched[0] && punched[1]; }
        }
    }

    private sealed class Member(WebSocket socket)
    {
        public readonly WebSocket Socket = socket;
        public readonly CancellationTokenSource Cancel = new();
        // ASP.NET's WebSocket allows one send at a time; relay data, UDP candidates and timer
        // selections come from different tasks.
        private readonly SemaphoreSlim gate = new(1, 1);
        public byte Role;
        public string? Refusal;

        public async Task Send(ReadOnlyMemory<byte> data, WebSocketMessageType type)
        {
            await gate.WaitAsync();
            try { await Socket.SendAsync(data, type, true, Cancel.Token); }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { Cancel.Cancel(); }
            finally { gate.Release(); }
        }

        public Task SendJson(object value) => Send(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text);

        public Task Error(string message) => SendJson(new { type = "error", message });

        /// <summary>Sends a close frame, then gives the client two seconds before the socket is cut.</summary>
        public async Task Close()
        {
            await gate.WaitAsync();
            try
            {
                if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, Cancel.Token);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
            finally { gate.Release(); }
            try { Cancel.CancelAfter(TimeSpan.FromSeconds(2)); } catch (ObjectDisposedException) { }
        }
    }
}
