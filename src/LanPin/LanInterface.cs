/*
 * Lists IPv4 addresses on running, non-loopback adapters that fall in private ranges. Each entry
 * keeps its mask, so a sender can later be checked for being on the same subnet.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LanPin;

/// <summary>一个可用于组播的 IPv4 局域网网卡。</summary>
internal record LanInterface(string Name, IPAddress Address, IPAddress Mask)
{
    /// <summary>用户可见的网卡名 · 地址。</summary>
    public override string ToString() => $"{Name} · {Address}";

    /// <summary>是否与<paramref name="other"/>处于同一子网。</summary>
    public bool Contains(IPAddress other)
    {
        // IPv6 senders never match, since the mask only describes IPv4.
        if (other.AddressFamily != AddressFamily.InterNetwork) return false;
        var a = Address.GetAddressBytes();
        var b = other.GetAddressBytes();
        var m = Mask.GetAddressBytes();
        return Enumerable.Range(0, 4).All(i => (a[i] & m[i]) == (b[i] & m[i]));
    }

    /// <summary>
    /// An adapter with several private IPv4 addresses yields one entry per address, all sharing the
    /// adapter name.
    /// </summary>
    public static List<LanInterface> All() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                        n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork &&
                            Subnet.IsPrivate(Subnet.Number(a.Address)))
                .Select(a => new LanInterface(n.Name, a.Address, a.IPv4Mask)))
            .ToList();
}
