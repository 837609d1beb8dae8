/*
 * SmartLink against the in-process coordinator stand-in (stubs/Coordinator, a replacement for the
 * real coordinator service), all on 127.0.0.1: pairing over UDP P2P or the relay, carrying a full
 * Session end to end, and refusing wrong share codes and access codes; disposing the P2P stream
 * ends a waiting flush.
 */
namespace LanPin.Tests;

using System.Net;
using System.Security.Cryptography;
using LanPin.Stubs;
using Xunit;
using Xunit.Abstractions;

public sealed class SmartLinkTests(ITestOutputHelper output)
{
    private const string Access = "test-access-code";
    private static readonly LanInterface Nic = new("virtual-test-loopback", IPAddress.Loopback, IPAddress.Parse("255.0.0.0"));

    [Theory]
    [InlineData(false, false, "IPv4 P2P")]
    [InlineData(true, false, "加密中继")]
    [InlineData(false, true, "加密中继")]
    public async Task ThroughLink(bool creatorRelay, bool joinerRelay, string path)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        var ct = timeout.Token;
        await using var server = await Start();
        var pin = Protocol.NewPin();
        var code = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var creating = SmartLink.Connect(true, server.Uri.AbsoluteUri, Access, null, pin, Nic, creatorRelay,
            c => code.TrySetResult(c), Log("creator"), ct);
        var joining = Join(await code.Task.WaitAsync(ct), pin, joinerRelay, ct);
        try { await Task.WhenAll(creating, joining); }
        catch
        {
            // One side may have failed; the other must not be left open.
            foreach (var connecting in new[] { creating, joining })
                if (connecting.IsCompletedSuccessfully) await (await connecting).DisposeAsync();
            throw;
        }
        await using var creator = await creating;
        await using var joiner = await joining;
        Assert.Equal(path, creator.PathName);
        Assert.Equal(path, joiner.PathName);
        await SelfTest.ThroughLink(creator, joiner, ct);
    }

    [Fact]
    public async Task WrongCodesAreRefused()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        var ct = timeout.Token;
        await using var server = await Start();
        var pin = Protocol.NewPin();
        await Refused("wrong access code", SmartLink.Connect(true, server.Uri.AbsoluteUri, "wrong-access", null, pin, Nic, false, _ => { }, Log("bad creator"), ct));

        var code = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var creating = SmartLink.Connect(true, server.Uri.AbsoluteUri, Access, null, pin, Nic, false,
            c => code.TrySetResult(c), Log("creator"), ct);
        var offer = SmartOffer.Parse(await code.Task.WaitAsync(ct));
        var otherToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        await Refused("bad room token", Join((offer with { Token = otherToken }).Encode(), pin, false, ct));
        await Refused("unknown room", Join((offer with { Room = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)) }).Encode(), pin, false, ct));

        // The refused joins must not have taken the room's only joiner place.
        await using var joiner = await Join(offer.Encode(), pin, false, ct);
        await using var creator = await creating;
        Assert.Equal("IPv4 P2P", creator.PathName);
    }

    /// <summary>
    /// Disposing the P2P stream ends a flush still waiting for acks that will never come.
    /// </summary>
    [Fact]
    public async Task DisposeEndsAWaitingFlush()
    {
        var stream = new ReliableDatagramStream(new byte[16], new byte[32], 0, (_, _) => ValueTask.CompletedTask);
        await stream.WriteAsync(new byte[100]);
        var flushing = stream.FlushAsync();
        stream.Dispose();
        await Assert.ThrowsAsync<ObjectDisposedException>(() => flushing.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// A slow machine must not fall back to the relay by timeout before P2P probes get through;
    /// forced relay is selected at once anyway.
    /// </summary>
    private static Task<CoordinatorServer> Start() => CoordinatorServer.StartAsync(Access, selectTimeout: TimeSpan.FromSeconds(30));

    private Task<SmartLink> Join(string code, string pin, bool forceRelay, CancellationToken ct) =>
        SmartLink.Connect(false, "", "", SmartOffer.Parse(code), pin, Nic, forceRelay, _ => { }, Log("joiner"), ct);

    /// <summary>
    /// The caller gets the coordinator's refusal reason itself, not a closed-channel message; a
    /// timeout or a dropped socket would end in something else.
    /// </summary>
    private static async Task Refused(string reason, Task<SmartLink> connecting)
    {
        var error = await Assert.ThrowsAsync<IOException>(async () => await (await connecting).DisposeAsync());
        Assert.Equal(reason, error.Message);
    }

    private Action<string> Log(string who) => line =>
    {
        // The UDP loop can log after the test has finished, when the helper no longer accepts it.
        try { output.WriteLine($"{who}: {line}"); } catch (InvalidOperationException) { }
    };
}
