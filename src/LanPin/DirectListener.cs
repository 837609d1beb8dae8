/*
 * Opens the sharing side's TCP listener at the given port with a backlog of 16: dual-stack IPv6
 * by default, or all IPv4 addresses only. If Start throws, the listener is stopped and the error
 * rethrown.
 */
using System.Net;
using System.Net.Sockets;

namespace LanPin;

internal static class DirectListener
{
    public static TcpListener Start(int port, bool ipv4Only)
    {
        if (ipv4Only) return StartV4(port);
        // Dual mode lets friends reach the IPv6 listener over IPv4 as well.
        var listener = new TcpListener(IPAddress.IPv6Any, port);
        listener.Server.DualMode = true;
        try { listener.Start(16); return listener; }
        catch { listener.Stop(); throw; }
    }

    private static TcpListener StartV4(int port)
    {
        var listener = new TcpListener(IPAddress.Any, port);
        try { listener.Start(16); return listener; }
        catch { listener.Stop(); throw; }
    }
}
