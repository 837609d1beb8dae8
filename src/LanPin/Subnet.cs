/*
 * Turns an IPv4 address into a big-endian 32-bit number and tests the private ranges by shifting
 * off host bits.
 */
using System.Net;

namespace LanPin;

/// <summary>
/// 子网算术：IPv4 转 32 位整数后用位运算判断私有网段。
/// </summary>
internal static class Subnet
{
    public static uint Number(IPAddress ip) =>
        System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(ip.GetAddressBytes());

    // RFC 1918 私有网段：10/8、172.16/12、192.168/16
    public static bool IsPrivate(uint n) =>
        n >> 24 == 10 || n >> 20 == 0xac1 || n >> 16 == 0xc0a8;
}
