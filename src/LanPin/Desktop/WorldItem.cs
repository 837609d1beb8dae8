namespace LanPin.Desktop
{
    /// <summary>一个被发现的世界（对端）。</summary>
    public sealed record WorldItem(string Key, string Title, string Endpoint)
    {
        /// <summary>最近一次看到该对端的 UTC 时间。</summary>
        public DateTime Seen { get; set; } = DateTime.UtcNow;
    }
}
