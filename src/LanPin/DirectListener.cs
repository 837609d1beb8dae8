/*
 * Opens a TCP listener on all IPv4 addresses at the given port with a backlog of 16; if Start
 * throws, the listener is stopped and the error rethrown.
 */
using System.Net;
using System.Net.Sockets;

namespace LanPin;

internal static class DirectListener
{
    private static TcpListener StartV4(int port)
    {
        var listener = new TcpListener(IPAddress.Any, port);
        try { listener.Start(16); return listener; }
        catch { listener.Stop(); throw; }
    }
}
