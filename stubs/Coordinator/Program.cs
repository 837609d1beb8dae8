/*
 * Command line for the coordinator stand-in. This is a replacement for the real LanPin coordinator
 * service, which can't be had here; it serves ws://127.0.0.1:PORT/ and a UDP socket on 127.0.0.1.
 * Usage: dotnet run --project stubs/Coordinator -- --port 8787 --access SECRET
 *        [--udp-port N] [--select-timeout SECONDS]; LANPIN_ACCESS may stand for --access.
 */
using LanPin.Stubs;

int port = 8787, udpPort = 0;
var timeout = TimeSpan.FromSeconds(5);
var access = Environment.GetEnvironmentVariable("LANPIN_ACCESS");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--udp-port": udpPort = int.Parse(args[i + 1]); break;
        case "--access": access = args[i + 1]; break;
        case "--select-timeout": timeout = TimeSpan.FromSeconds(double.Parse(args[i + 1])); break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}
if (string.IsNullOrEmpty(access))
{
    Console.Error.WriteLine("usage: --port 8787 --access SECRET [--udp-port N] [--select-timeout S]");
    return 2;
}

await using var server = await CoordinatorServer.StartAsync(access, port, udpPort, timeout,
    line => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}"));
Console.WriteLine($"coordinator stand-in: {server.Uri} (UDP 127.0.0.1:{server.UdpPort}); Ctrl+C stops");
// The host's console lifetime owns Ctrl+C and SIGTERM.
await server.WaitForShutdownAsync();
return 0;
