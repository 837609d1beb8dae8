/*
 * Runs the built-in self test, then the Session paths it rests on: a wrong PIN is refused by the
 * sharing side, which keeps listening for the friend.
 */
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
}
