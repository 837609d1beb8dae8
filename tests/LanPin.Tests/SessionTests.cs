/*
 * Runs the built-in self test, then the Session paths it rests on: a wrong PIN is refused by the
 * sharing side, which keeps listening for the friend.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace LanPin.Tests;

public class SessionTests
{
    [Fact]
    public async Task SelfTestPassesEveryStep()
    {
        await SelfTest.Run();
        var report = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "self-test-result.txt"));
        Assert.Contains("PASS Four concurrent game connections", report);
        Assert.Contains("PASS Stop releases InterNetwork listener and game proxy (IPv4-only=True)", report);
    }

    [Fact]
    public async Task WrongPinIsRefusedAndSharingKeepsListening()
    {
        var nic = new LanInterface("virtual-test-loopback", IPAddress.Loopback, IPAddress.Parse("255.0.0.0"));
        // Binding port 0 makes the OS pick a free port; the listener is stopped at once so the
        // sharing session can bind that port itself.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var pin = Protocol.NewPin();
        // Asynchronous continuations keep the test's awaits from running inline inside the session
        // callbacks.
        var refused = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var shared = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var share = new Session(line => { if (line.StartsWith("拒绝接入")) refused.TrySetResult(); },
            text => { if (text.StartsWith("已安全连接")) shared.TrySetResult(); });
        // The sharing task is kept, not awaited, so the end of the test can check it is still
        // running.
        var sharing = share.Share(pin, port, nic, true);

        await using (var intruder = new Session(_ => { }, _ => { }))
            await Assert.ThrowsAnyAsync<Exception>(() => intruder.Join("127.0.0.1", Protocol.NewPin(), port, nic).WaitAsync(TimeSpan.FromSeconds(20)));
        // The sharing side must log its refusal prefix, not merely leave the intruder hanging.
        await refused.Task.WaitAsync(TimeSpan.FromSeconds(20));

        var joined = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var friend = new Session(_ => { }, text => { if (text.StartsWith("已安全连接")) joined.TrySetResult(); });
        _ = friend.Join("127.0.0.1", pin, port, nic);
        await Task.WhenAll(joined.Task, shared.Task).WaitAsync(TimeSpan.FromSeconds(20));
        // After a refusal and a successful join, sharing has still not ended.
        Assert.False(sharing.IsCompleted);
    }
}
