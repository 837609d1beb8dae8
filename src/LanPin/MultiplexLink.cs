/*
 * BytePipe is a bounded queue of byte arrays: a network reader pushes into it and a consumer
 * drains it. MultiplexLink frames logical streams over one ordered stream using a 7-byte header of
 * op, id and length. Its ReadLoop sends each open, data, close and credit frame to a Logical,
 * which keeps unacknowledged bytes within a 256 KiB window and returns credit as it reads.
 * ReliableDatagramStream wraps an outside transmit callback and Receive calls: writes queue
 * segments, Pump sends new and expired segments and acks every ~10 ms, and Receive authenticates,
 * retires acked segments and reorders data into a BytePipe. In every class, shared state sits
 * under a lock, and waiters take the current signal task under the lock and await it outside.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace LanPin;

// BytePipe — 有上限的接收管道。接收端独立汲取网络流，
// 解码器或下游消费变慢只是在本端积压，并阻塞背压不能跨越的实例边界。
// 超过容量属于协议错误，直接终止连接。

sealed class BytePipe(int capacity = 262_144)
{
    readonly object gate = new();
    readonly Queue<byte[]> queue = new();
    readonly int Max = capacity;
    /// <summary>
    /// current is the array being drained and offset is the read position in it; bytes counts all
    /// undelivered bytes, including what is left of current.
    /// </summary>
    byte[]? current;
    int offset, bytes;
    bool ended;
    Exception? error;
    /// <summary>
    /// This is a one-shot signal that is replaced on every state change, so a waiter that wakes
    /// must re-check state and take the new task.
    /// </summary>
    TaskCompletionSource changed = NewSignal();

    static TaskCompletionSource NewSignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    void Signal()
    {
        // The new task is swapped in before the old one completes, so a woken waiter cannot
        // capture the already-completed task and spin.
        var old = changed;
        changed = NewSignal();
        old.TrySetResult();
    }

    // 已积压但尚未交付的字节数——关联流的流控据此自适应。
    public int Buffered { get { lock (gate) return bytes; } }

    // 推入一段数据

    public void Push(byte[] data)
    {
        lock (gate)
        {
            // After End, pushed data is dropped without error.
            if (ended) return;
            // Push rejects rather than waits: with Max 262144 and bytes 262000, a 200-byte array
            // throws because 200 > 144.
            if (data.Length > Max - bytes) throw new IOException("接收缓冲区已满");
            queue.Enqueue(data);
            bytes += data.Length;
            Signal();
        }
    }

    // 等待空间而不是拒绝数据。调用方必须遵守对端通告的窗口；
    // 因此当 ReadAsync 消费字节并释放本地空间时，接收方循环总会恢复。
    public async ValueTask PushAsync(byte[] data, CancellationToken ct)
    {
        // A frame larger than the whole capacity could never fit, so it is rejected here instead
        // of waiting forever.
        if (data.Length > Max) throw new IOException("接收帧过大");
        while (true)
        {
            Task wait;
            lock (gate)
            {
                if (ended) throw new IOException("接收连接已结束", error);
                if (data.Length <= Max - bytes)
                {
                    queue.Enqueue(data);
                    bytes += data.Length;
                    Signal();
                    return;
                }
                // The task is captured under the lock, so a Read that frees space after the lock
                // is released still completes this wait.
                wait = changed.Task;
            }
            await wait.WaitAsync(ct);
        }
    }

    // 结束管道（连接断开、出错）
    public void End(Exception? cause = null)
    {
        // A null cause makes Read return 0 once drained; a non-null cause makes Read throw once
        // drained.
        lock (gate) { ended = true; error = cause; Signal(); }
    }

    // 读取：有数据先给数据，对端结束则返回 0

    public async ValueTask<int> Read(Memory<byte> output, CancellationToken ct)
    {
        // A zero-length buffer returns 0 at once, the same value that signals end of stream.
        if (output.Length == 0) return 0;
        while (true)
        {
            Task wait;
            lock (gate)
            {
                if (current == null && queue.Count > 0)
                {
                    current = queue.Dequeue();
                    offset = 0;
                }
                if (current != null)
                {
                    // Partial reads continue where they stopped: a 1000-byte array read with a
                    // 300-byte buffer gives 300, and offset 300 is where the next read begins.
                    int n = Math.Min(output.Length, current.Length - offset);
                    current.AsMemory(offset, n).CopyTo(output);
                    offset += n;
                    bytes -= n;
                    // Consuming bytes frees space, which wakes any PushAsync waiting for room.
                    Signal();
                    if (offset == current.Length) current = null;
                    return n;
                }
                // Queued data is delivered before the error; only an empty pipe reports the
                // failure.
                if (error != null) throw new IOException("传输连接已结束", error);
                if (ended) return 0;
                wait = changed.Task;
            }
            await wait.WaitAsync(ct);
        }
    }
}

// MultiplexLink — 多路传输。一条具备顺序且可靠的连接上
// 装载互相隔离的逻辑双工流，每条流按信用额度做流控。

sealed class MultiplexLink : IStreamLink, IAsyncDisposable
{
    /// <summary>
    /// This is the most bytes a Logical may send before the peer credits them back. It equals
    /// BytePipe's default capacity, so the receiver's synchronous Push stays in bounds while the
    /// sender keeps to it.
    /// </summary>
    const int Window = 262_144;

    readonly Stream wire;
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// sendGate serializes each header and payload pair, so frames from different streams never
    /// interleave on the wire.
    /// </summary>
    readonly SemaphoreSlim sendGate = new(1, 1);
    readonly ConcurrentDictionary<uint, Logical> streams = new();
    /// <summary>
    /// When this queue is full, TryWrite fails and ReadLoop throws, which ends the whole link.
    /// </summary>
    readonly Channel<Stream> accepted = Channel.CreateBounded<Stream>(32);

    readonly Task reader;
    readonly bool creator;
    uint next;
    int disposed;

    public string PathName { get; }

    public MultiplexLink(Stream wire, bool creator, string pathName)
    {
        this.wire = wire;
        this.creator = creator;
        // The creator allocates odd ids (1, 3, 5…) and the other side allocates even ids (2, 4,
        // 6…), so both sides can open streams without colliding.
        next = creator ? 1u : 2u;
        PathName = pathName;
        reader = ReadLoop();
    }

    public async Task<Stream> Open(CancellationToken ct)
    {
        stop.Token.ThrowIfCancellationRequested();
        // The limit of 32 counts streams opened from both directions; ReadLoop applies the same
        // limit to incoming opens.
        if (streams.Count >= 32) throw new IOException("并发游戏通道已达到上限");
        uint id;
        // The checked addition throws once the id space is exhausted instead of wrapping onto live
        // ids.
        lock (streams) { id = next; next = checked(next + 2); }
        var stream = new Logical(this, id);
        if (!streams.TryAdd(id, stream)) throw new IOException("重复的游戏通道");
        // An open is op 1 with no payload. If sending fails, the stream is removed and failed, so
        // it never lingers in the table.
        try { await Send(1, id, ReadOnlyMemory<byte>.Empty, ct); return stream; }
        catch { streams.TryRemove(id, out _); stream.Fail(new IOException("无法打开游戏通道")); throw; }
    }

    // 逻辑通道只是连接之上的一段传输细节，这个类型不应当被调用方依赖。
    public async Task<Stream> Accept(CancellationToken ct) => await accepted.Reader.ReadAsync(ct);

    /// <summary>
    /// A frame is op (1 byte), id (4 bytes, big-endian), length (2 bytes, big-endian), then the
    /// payload. The checked cast throws above 65535 bytes; callers send at most 16384.
    /// </summary>
    async Task Send(byte op, uint id, ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, stop.Token);
        await sendGate.WaitAsync(linked.Token);
        try
        {
            var header = new byte[7];
            header[0] = op;
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(1), id);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(5), checked((ushort)data.Length));
            await wire.WriteAsync(header, linked.Token);
            if (!data.IsEmpty) await wire.WriteAsync(data, linked.Token);
        }
        finally { sendGate.Release(); }
    }

    /// <summary>
    /// ReadLoop runs for the lifetime of the link. Any protocol violation throws, and the finally
    /// block then tears down every stream.
    /// </summary>
    async Task ReadLoop()
    {
        Exception? failure = null;
        try
        {
            var header = new byte[7];
            while (true)
            {
                await wire.ReadExactlyAsync(header, stop.Token);
                byte op = header[0];
                uint id = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(1));
                int n = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(5));
                // Id 0 is never allocated, and 16384 matches the chunk size Logical writes use.
                if (id == 0 || n > 16384) throw new IOException("无效的游戏通道帧");
                var data = new byte[n];
                if (n > 0) await wire.ReadExactlyAsync(data, stop.Token);

                if (op == 1)
                {
                    // This reads as (id is odd) == creator, so ids of this side's own parity are
                    // refused: a creator receiving id 3 rejects it, because the peer should use
                    // even ids.
                    if (n != 0 || id % 2 == 1 == creator || streams.Count >= 32)
                        throw new IOException("无效的通道请求");
                    var stream = new Logical(this, id);
                    if (streams.TryAdd(id, stream) && accepted.Writer.TryWrite(stream)) continue;
                    throw new IOException("游戏通道已满或重复");
                }
                // Data for an unknown id falls through to the final else and ends the link.
                // Credits and closes for unknown ids are ignored.
                if (op == 2 && streams.TryGetValue(id, out var receiver))
                {
                    if (n == 0) throw new IOException("空的数据帧");
                    // Receive uses the synchronous Push, so a peer that overruns the window ends
                    // the link.
                    receiver.Receive(data);
                }
                else if (op == 3 && n == 0)
                {
                    // On the first close for an id, the side removes the stream, ends its read
                    // side and echoes op 3. When the echo returns to the closing side, it removes
                    // its own entry there. An echo for an id that is already removed is ignored.
                    if (streams.TryRemove(id, out var closing))
                    {
                        closing.End();
                        _ = AcknowledgeClose(closing, id);
                    }
                }
                else if (op == 4 && n == 4)
                {
                    if (streams.TryGetValue(id, out var target))
                        target.Credit(BinaryPrimitives.ReadInt32BigEndian(data));
                }
                else throw new IOException("未知的游戏通道消息");
            }
        }
        catch (Exception ex) { failure = ex; }
        finally
        {
            // Cancelling stop ends pending sends and writer waits. Completing accepted makes
            // Accept throw the failure.
            stop.Cancel();
            accepted.Writer.TryComplete(failure);
            foreach (var stream in streams.Values) stream.Fail(failure ?? new IOException("连接结束"));
        }
    }

    /// <summary>
    /// The echo is sent fire-and-forget; if it cannot be sent, the whole link is stopped. Taking
    /// the stream's writeGate makes the echo follow a data frame whose credit a write has already
    /// reserved, so the closing side, which removes its entry on the echo, gets no data after it.
    /// </summary>
    async Task AcknowledgeClose(Logical closing, uint id)
    {
        try
        {
            await closing.writeGate.WaitAsync(stop.Token);
            try { await Send(3, id, ReadOnlyMemory<byte>.Empty, stop.Token); }
            finally { closing.writeGate.Release(); }
        }
        catch { if (!stop.IsCancellationRequested) stop.Cancel(); }
    }

    public async ValueTask DisposeAsync()
    {
        // The first caller does the teardown; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stop.Cancel();
        // Disposing the wire unblocks the reader's pending read, so awaiting reader cannot hang on
        // it.
        wire.Dispose();
        try { await reader; }
        catch { }
        foreach (var stream in streams.Values) stream.Fail(new IOException("连接已断开"));
        streams.Clear();
        stop.Dispose();
    }

    sealed class Logical(MultiplexLink owner, uint id) : DuplexStream
    {
        MultiplexLink owner = owner;
        uint id = id;
        readonly BytePipe pipe = new();
        readonly object gate = new();
        internal readonly SemaphoreSlim writeGate = new(1, 1);
        TaskCompletionSource changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// outstanding is the bytes sent but not yet credited by the peer. closed is 0 or 1 and is
        /// switched with Interlocked in Dispose.
        /// </summary>
        int outstanding, closed;
        Exception? failure;

        void Signal()
        {
            var old = changed;
            changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            old.TrySetResult();
        }

        public void Receive(byte[] data) => pipe.Push(data);
        /// <summary>
        /// After End, writes throw and reads drain the remaining data, then return 0.
        /// </summary>
        public void End() { lock (gate) { closed = 1; Signal(); } pipe.End(); }
        public void Fail(Exception error) { lock (gate) { failure = error; closed = 1; Signal(); } pipe.End(error); }
        public void Credit(int n)
        {
            lock (gate)
            {
                // A credit larger than outstanding is rejected, so the peer cannot grant more than
                // was sent.
                if (n <= 0 || n > outstanding) throw new IOException("无效的流控确认");
                outstanding -= n;
                Signal();
            }
        }

        public override async ValueTask<int> ReadAsync(
            Memory<byte> buffer, CancellationToken ct = default)
        {
            // Every non-empty read returns exactly n bytes of credit to the sender, e.g. reading
            // 1000 bytes lowers the peer's outstanding by 1000.
            int n = await pipe.Read(buffer, ct);
            if (n > 0 && !owner.stop.IsCancellationRequested)
            {
                var credit = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(credit, n);
                await owner.Send(4, id, credit, ct);
            }
            return n;
        }

        public override async ValueTask WriteAsync(
            ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, owner.stop.Token);
            await writeGate.WaitAsync(linked.Token);
            try
            {
                while (!buffer.IsEmpty)
                {
                    // Chunks are capped at 16384, the largest frame ReadLoop accepts.
                    int n = Math.Min(buffer.Length, 16384);
                    while (true)
                    {
                        Task wait;
                        lock (gate)
                        {
                            if (failure != null) throw new IOException("游戏通道失败", failure);
                            if (closed != 0) throw new IOException("游戏通道已关闭");
                            // With outstanding at 250000, a 16384-byte chunk would reach 266384,
                            // which exceeds Window, so the write waits for Credit to signal.
                            if (outstanding + n <= Window) { outstanding += n; break; }
                            wait = changed.Task;
                        }
                        await wait.WaitAsync(linked.Token);
                    }
                    // The frame is sent outside gate; only the credit reservation happens under
                    // the lock.
                    await owner.Send(2, id, buffer[..n], linked.Token);
                    buffer = buffer[n..];
                }
            }
            finally { writeGate.Release(); }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the first transition sends a close. If End or Fail already set closed, no close
            // frame goes out, because the peer initiated the close or the link is gone.
            if (Interlocked.Exchange(ref closed, 1) == 0)
            {
                pipe.End();
                lock (gate) Signal();
                _ = CloseAsync();
            }
            base.Dispose(disposing);
        }

        async Task CloseAsync()
        {
            try
            {
                // Taking writeGate makes the close frame follow any data frames from a write in
                // progress.
                await writeGate.WaitAsync(owner.stop.Token);
                try { await owner.Send(3, id, ReadOnlyMemory<byte>.Empty, owner.stop.Token); }
                finally { writeGate.Release(); }
            }
            catch { }
        }
    }
}

// 跨实例数据报（外层网络）。这不是 QUIC：没有 0-RTT、路径迁移或连接迁移。
// 当前封装提供可靠有序的累计确认、超时重传、乱序缓冲，
// 并采用 AIMD 拥塞窗口减小突发丢包下的发送压力。
//
// 包布局（字段均为大端序）：
//  <magic="LPD2"> <session(16)>
//  <role(1)> <kind(1)> <seq(4)> <ack(4)> <rwnd(2)> <len(2)> <data> <tag(16)>
//
// kind：1=Data（data 非空）、2=Ack、3=Close。Ack / Close 包的 seq=0，data 为空；
// ack 是下一个期望接收的包序号（紧跟着最后一个按序包）。tag 之前的所有字节都参与
// HMAC-SHA256，截断到 16 字节后以常量时间比较。
sealed class ReliableDatagramStream : DuplexStream
{
    /// <summary>
    /// Header is magic 4, session 16, role 1, kind 1, seq 4, ack 4, rwnd 2 and len 2, which totals
    /// 34. The smallest packet is therefore 50 bytes and the largest 1150.
    /// </summary>
    const int Payload = 1100, Header = 34, Tag = 16;
    /// <summary>
    /// Window caps pending segments, the announced receive window and how far ahead of receiveNext
    /// data is buffered.
    /// </summary>
    const int Window = 64;
    const int ReceiveCapacity = 1048576;
    readonly object gate = new();
    readonly CancellationTokenSource stop = new();
    readonly BytePipe received = new(ReceiveCapacity);
    /// <summary>
    /// pending holds segments that are written but not yet cumulatively acked; Attempts 0 means
    /// queued but never sent.
    /// </summary>
    readonly SortedDictionary<uint, Segment> pending = new();
    /// <summary>
    /// reordered holds data that arrived ahead of receiveNext, keyed by sequence number.
    /// </summary>
    readonly SortedDictionary<uint, byte[]> reordered = new();
    readonly SemaphoreSlim writeGate = new(1, 1);
    readonly byte[] session, key;
    readonly byte role;
    readonly Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> transmit;
    readonly Task pump;
    TaskCompletionSource changed = NewSignal();
    /// <summary>
    /// Sequence numbers start at 1; seq 0 is used by Ack and Close and is rejected on Data.
    /// </summary>
    uint sendNext = 1, receiveNext = 1;
    /// <summary>
    /// remoteWindow is the peer's last announced free space, in segments.
    /// </summary>
    int remoteWindow = Window;
    /// <summary>
    /// cwnd is counted in segments: it grows by 1/cwnd per acked segment up to 64 and halves to no
    /// less than 2 on loss. rto is in milliseconds.
    /// </summary>
    double cwnd = 4;
    double rto = 250, smoothedRtt, variance;
    int reorderedBytes;
    /// <summary>
    /// lastReceived starts at construction time, so the 20-second silence limit counts from
    /// creation.
    /// </summary>
    long lastReceived = Stopwatch.GetTimestamp(), lastAckSent;
    /// <summary>
    /// ackPending starts true, so the first pump pass announces the receive window at once.
    /// </summary>
    bool ackPending = true;
    int disposed;
    Exception? failure;
    public long Retransmissions { get; private set; }
    public long InvalidPackets { get; private set; }

    static TaskCompletionSource NewSignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);
    static double Milliseconds(long ticks)
        => ticks * 1000.0 / Stopwatch.Frequency;
    void Wake()
    { var old = changed; changed = NewSignal(); old.TrySetResult(); }

    public ReliableDatagramStream(byte[] sessionId, byte[] authenticationKey, byte role,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> transmit)
    {
        // The session must be 16 bytes, the key 32 bytes, and role 0 or 1.
        if (sessionId.Length != Tag || authenticationKey.Length != 32 || role > 1)
            throw new ArgumentException("UDP 会话参数无效");
        session = sessionId.ToArray();
        key = authenticationKey.ToArray();
        this.role = role;
        this.transmit = transmit;
        pump = Pump();
    }

    // 构造线缆上承载的包。仅在 gate 锁内调用，确保 `receiveNext`、接收缓冲
    // 水位、乱序缓存用量互相一致。接收窗口必须随接收器实际水位收缩：只有静态窗口
    // 会导致本地缓冲膨胀，而背压又无法越过本节点边界。
    byte[] Packet(byte kind, uint seq, ReadOnlySpan<byte> data)
    {
        var packet = new byte[Header + data.Length + Tag];
        "LPD2"u8.CopyTo(packet);
        session.CopyTo(packet, 4);
        packet[20] = role;
        packet[21] = kind;
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(22), seq);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(26), receiveNext);
        // The advertised window shrinks with real buffer use: with 1,000,000 bytes buffered, 48576
        // / 1100 gives 44 segments. A negative value clamps to 0.
        int available = ReceiveCapacity - received.Buffered - reorderedBytes;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(30),
            (ushort)Math.Clamp(available / Payload, 0, Window));
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(32), (ushort)data.Length);
        data.CopyTo(packet.AsSpan(Header));
        // The tag is the first 16 bytes of HMAC-SHA256 over every byte before it.
        HMACSHA256.HashData(key, packet.AsSpan(0, packet.Length - Tag))
            .AsSpan(0, Tag).CopyTo(packet.AsSpan(packet.Length - Tag));
        return packet;
    }

    // 处理收到的一个包
    public void Receive(ReadOnlySpan<byte> packet)
    {
        lock (gate)
        {
            if (disposed != 0 || failure != null) return;
            // Rejected packets are only counted. A packet carrying this side's own role is
            // refused, as is one whose len field disagrees with its actual size.
            if (packet.Length < Header + Tag || packet.Length > Header + Tag + Payload
                || !packet[..4].SequenceEqual("LPD2"u8)
                || !packet.Slice(4, Tag).SequenceEqual(session)
                || packet[20] == role || packet[20] > 1
                || BinaryPrimitives.ReadUInt16BigEndian(packet[32..]) != packet.Length - Header - Tag
                || !CryptographicOperations.FixedTimeEquals(
                    HMACSHA256.HashData(key, packet[..^Tag]).AsSpan(0, Tag), packet[^Tag..]))
            { InvalidPackets++; return; }
            byte kind = packet[21];
            uint seq = BinaryPrimitives.ReadUInt32BigEndian(packet[22..]);
            uint ack = BinaryPrimitives.ReadUInt32BigEndian(packet[26..]);
            int announced = BinaryPrimitives.ReadUInt16BigEndian(packet[30..]);
            // An ack of 0 or beyond sendNext would cover unsent data. Ack and Close packets must
            // be exactly 50 bytes.
            if (kind is < 1 or > 3 || ack == 0 || ack > sendNext || announced > Window
                || (kind != 1 && packet.Length != Header + Tag)) { InvalidPackets++; return; }
            long now = Stopwatch.GetTimestamp();
            // Any authenticated packet resets the silence timer and replaces the peer's announced
            // window.
            lastReceived = now;
            remoteWindow = announced;
            // Acks are cumulative, so every pending seq below ack is retired. The keys are copied
            // with ToArray because the dictionary is modified in the loop.
            foreach (var sequence in pending.Keys.TakeWhile(x => x < ack).ToArray())
            {
                var segment = pending[sequence];
                pending.Remove(sequence);
                // RTT is sampled only from segments sent once. For example, a first sample of 100
                // gives srtt 100, variance 50 and rto 300; a next sample of 60 gives variance
                // 47.5, srtt 95 and rto 285.
                if (segment.Attempts == 1)
                {
                    double sample = Milliseconds(now - segment.Sent);
                    if (smoothedRtt == 0) { smoothedRtt = sample; variance = sample / 2; }
                    else
                    {
                        variance = 0.75 * variance + 0.25 * Math.Abs(smoothedRtt - sample);
                        smoothedRtt = 0.875 * smoothedRtt + 0.125 * sample;
                    }
                    rto = Math.Clamp(smoothedRtt + 4 * variance, 80, 2000);
                }
                // Additive increase: cwnd 4 becomes 4.25 after one acked segment.
                cwnd = Math.Min(64, cwnd + 1 / cwnd);
            }
            // Acks carried by a Close are still applied before the session fails.
            if (kind == 3) { Fail(new IOException("对方已关闭 UDP 会话")); return; }
            if (kind == 1)
            {
                int length = packet.Length - Header - Tag;
                if (length == 0 || seq == 0) { InvalidPackets++; return; }
                // Data is accepted only within 64 sequence numbers of receiveNext, when it is not
                // already buffered and when total buffering stays within capacity. The ulong cast
                // prevents wrap-around near the top of the uint range.
                if (seq >= receiveNext && seq < (ulong)receiveNext + Window
                    && !reordered.ContainsKey(seq)
                    && received.Buffered + reorderedBytes + length <= ReceiveCapacity)
                {
                    var data = packet[Header..(Header + length)].ToArray();
                    reordered.Add(seq, data);
                    reorderedBytes += length;
                    // 上面的容量检查保证按序交付时 Push 不会超出接收管道的上限。
                    while (reordered.Remove(receiveNext, out var next))
                    {
                        reorderedBytes -= next.Length;
                        received.Push(next);
                        receiveNext = checked(receiveNext + 1);
                    }
                }
                // Duplicate or out-of-range data still triggers an ack, so the peer learns the
                // current receiveNext.
                ackPending = true;
            }
            Wake();
        }
    }

    /// <summary>
    /// Fail is called with gate held. The first error is kept, and cancelling stop ends Pump and
    /// any waiting writes.
    /// </summary>
    void Fail(Exception error)
    {
        failure ??= error;
        stop.Cancel();
        received.End(error);
        Wake();
    }

    async Task Pump()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // Packets are built under the lock and transmitted after it is released, so a slow
                // transmit callback does not block Receive.
                var outgoing = new List<byte[]>();
                lock (gate)
                {
                    long now = Stopwatch.GetTimestamp();
                    if (Milliseconds(now - lastReceived) > 20000)
                        throw new TimeoutException("UDP 对端超过 20 秒未响应");
                    int inFlight = pending.Values.Count(x => x.Attempts > 0);
                    bool lossSeen = false;
                    foreach (var segment in pending.Values)
                    {
                        // The timeout backs off per attempt: 1 × rto after the first send, 2 ×
                        // after the second, and 4 × from the third on. With an rto of 250, that is
                        // 250, 500, then 1000 ms.
                        bool expired = segment.Attempts > 0
                            && Milliseconds(now - segment.Sent)
                                >= rto * Math.Min(4, 1 << Math.Min(segment.Attempts - 1, 2));
                        // Unsent segments go out in sequence order while inFlight stays below
                        // min(cwnd, remoteWindow). A window of 0 stops new sends, but
                        // retransmissions continue.
                        bool allowed = segment.Attempts == 0
                            && inFlight < Math.Min((int)cwnd, remoteWindow);
                        if (!expired && !allowed) continue;
                        // A segment that is due again after 12 sends fails the session.
                        if (segment.Attempts >= 12)
                            throw new IOException("UDP 重传次数超过限制");
                        if (expired)
                        {
                            Retransmissions++;
                            // cwnd is halved at most once per pump pass, however many segments
                            // expired.
                            if (!lossSeen) { cwnd = Math.Max(2, cwnd / 2); lossSeen = true; }
                        }
                        else inFlight++;
                        outgoing.Add(Packet(1, segment.Seq, segment.Data));
                        segment.Attempts++;
                        segment.Sent = now;
                    }
                    // Besides prompt acks, an Ack goes out every 3 seconds as a keepalive that
                    // resets the peer's 20-second timer.
                    if (ackPending || Milliseconds(now - lastAckSent) >= 3000)
                    {
                        outgoing.Add(Packet(2, 0, default));
                        ackPending = false;
                        lastAckSent = now;
                    }
                }
                foreach (var packet in outgoing) await transmit(packet, stop.Token);
                await Task.Delay(10, stop.Token);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception error) { lock (gate) Fail(error); }
    }

    /// <summary>
    /// A write returns once its segments are queued, not once they are acked. It blocks while 64
    /// segments are pending; FlushAsync waits for the acks.
    /// </summary>
    public override async ValueTask WriteAsync(
        ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, stop.Token);
        await writeGate.WaitAsync(linked.Token);
        try
        {
            while (!buffer.IsEmpty)
            {
                int length = Math.Min(Payload, buffer.Length);
                while (true)
                {
                    Task wait;
                    lock (gate)
                    {
                        if (failure != null) throw new IOException("UDP 会话失败", failure);
                        if (disposed != 0) throw new ObjectDisposedException(nameof(ReliableDatagramStream));
                        if (pending.Count < Window)
                        {
                            // The checked increment throws on sequence exhaustion instead of
                            // wrapping onto 0.
                            uint seq = checked(sendNext++);
                            pending.Add(seq, new Segment(seq, buffer[..length].ToArray()));
                            break;
                        }
                        wait = changed.Task;
                    }
                    await wait.WaitAsync(linked.Token);
                }
                buffer = buffer[length..];
            }
        }
        finally { writeGate.Release(); }
    }

    public override async ValueTask<int> ReadAsync(
        Memory<byte> buffer, CancellationToken ct = default)
    {
        int n = await received.Read(buffer, ct);
        if (n > 0)
        {
            // 同时充当窗口通告，及时释放对方的发送额度（否则需等 3 秒定时 ACK）。
            lock (gate) { ackPending = true; Wake(); }
        }
        return n;
    }

    /// <summary>
    /// FlushAsync completes when every written segment has been acked, or throws if the session
    /// failed or the stream was disposed.
    /// </summary>
    public override async Task FlushAsync(CancellationToken ct)
    {
        while (true)
        {
            Task wait;
            lock (gate)
            {
                if (failure != null) throw new IOException("UDP 会话失败", failure);
                if (disposed != 0) throw new ObjectDisposedException(nameof(ReliableDatagramStream));
                if (pending.Count == 0) return;
                wait = changed.Task;
            }
            await wait.WaitAsync(ct);
        }
    }

    protected override void Dispose(bool disposing)
    {
        lock (gate)
        {
            if (disposed != 0) return;
            // Close is sent on a best-effort basis, with a wait of at most 200 ms, and any error
            // is ignored. The key bytes are cleared afterwards.
            try { transmit(Packet(3, 0, default), CancellationToken.None).AsTask().Wait(200); }
            catch { }
            disposed = 1;
            stop.Cancel();
            received.End(new IOException("UDP 会话已断开"));
            Wake();
            CryptographicOperations.ZeroMemory(key);
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Sent is the timestamp of the latest transmission and Attempts counts transmissions; Pump
    /// updates both under gate.
    /// </summary>
    sealed class Segment(uint seq, byte[] data)
    {
        public readonly uint Seq = seq;
        public readonly byte[] Data = data;
        public long Sent;
        public int Attempts;
    }
}
