namespace LanPin;

/// <summary>局域网中发现的一个游戏会话。</summary>
internal record Game(string Key, string Motd, string Host, int Port);
