/*
 * Builds and checks the text join code: a record of version, coordinator URL, room, access token
 * and PIN, serialized to JSON, Base64-encoded and prefixed with "LanPin2:". Parse throws on any
 * code whose prefix, length, version, room, token, PIN or server URL fails its checks.
 */
namespace LanPin;

using System.Text.Json;

// 新版互联网加入码携带协调服务器地址、房间号、访问令牌和原有存档 PIN。
// 协调服务器默认只负责配对和控制消息；必要时才把已加密的流中继给房间成员。
internal sealed record SmartOffer(int V, string Server, string Room, string Token, string Pin)
{
    public string Encode() => "LanPin2:" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(this));

    public static SmartOffer Parse(string text)
    {
        text = text.Trim();
        if (!text.StartsWith("LanPin2:", StringComparison.Ordinal) || text.Length > 8192)
            throw new ArgumentException("请粘贴完整的 LanPin2 分享信息");
        var raw = Convert.FromBase64String(text[8..]);
        var offer = JsonSerializer.Deserialize<SmartOffer>(raw) ?? throw new ArgumentException("分享信息无效");
        // The room must be exactly 32 hex characters, which is 16 bytes, and the token must decode
        // to 32 bytes.
        if (offer.V != 2 || offer.Room.Length != 32 || Convert.FromHexString(offer.Room).Length != 16 ||
            Decode(offer.Token).Length != 32) throw new ArgumentException("分享信息版本或房间无效");
        Protocol.Pin(offer.Pin);
        var uri = new Uri(offer.Server);
        if (uri.Scheme != "wss" && !(uri.Scheme == "ws" && uri.IsLoopback)) throw new ArgumentException("分享中的协调服务器必须使用 wss://");
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("协调地址不能带账号、查询参数或片段");
        return offer;
    }

    /// <summary>
    /// Turns unpadded Base64url into standard Base64. For example, a 43-character token pads to 44
    /// with one '=' and decodes to 32 bytes.
    /// </summary>
    internal static byte[] Decode(string token) => Convert.FromBase64String(
        token.Replace('-', '+').Replace('_', '/').PadRight((token.Length + 3) / 4 * 4, '='));
}
