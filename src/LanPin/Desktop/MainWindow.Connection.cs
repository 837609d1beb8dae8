/*
 * The connection half of the main window: the home page's state card, world list and log, the
 * connection pane, the two roles and three connection modes, and the Session each start creates.
 * Role true (the joining player) generates the PIN and runs Session.Share; role false (the player
 * whose LAN game is shared) runs Session.Join with a typed PIN and address, or with a pasted
 * share string. Automatic and Relay carry the session over SmartLink, Direct over TCP. Session
 * callbacks arrive on pool threads and are replayed on the UI thread, only while their session
 * is still the current one.
 */
using System.Collections.ObjectModel;
using System.Net;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace LanPin.Desktop;

internal enum ConnectionMode { Direct, Automatic, Relay }

internal sealed partial class MainWindow
{
    private const string Waiting = "等待朋友接入", Connected = "已安全连接", Ended = "连接已断开";
    /// <summary>Direct sharing listens on every address and needs no adapter; this stands in when none is listed.</summary>
    private static readonly LanInterface Loopback = new("本机", IPAddress.Loopback, IPAddress.Parse("255.0.0.0"));

    private readonly RadioButton[] modeButtons = [new() { Content = "直连" }, new() { Content = "自动" }, new() { Content = "仅中继" }];
    private readonly RadioButton[] roleButtons = [new() { Content = "我要加入朋友的世界（生成 PIN）" }, new() { Content = "我开了局域网世界（连接朋友）" }];
    private readonly CheckBox ipv4Box = new() { Content = "仅使用 IPv4" };
    private readonly TextBlock stateDetail = new() { TextWrapping = TextWrapping.Wrap }, logText = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
    private readonly StackPanel worldList = new() { Spacing = 10 };
    private readonly Queue<string> lines = new();
    private ConnectionMode mode;
    private bool sharing = true;
    private Session? session;
    /// <summary>Bumped by every start and stop; callbacks from an older session are then dropped.</summary>
    private int generation;

    public TextBlock StateTitle { get; } = new() { Text = "未连接", FontSize = 28, FontWeight = FontWeights.SemiBold };
    public TextBlock PathText { get; } = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Opacity = .8 };
    public Grid ConnectionPane { get; } = new() { Padding = new Thickness(20, 48, 8, 20) };
    public Button StartButton { get; } = new();
    public Button CopyButton { get; } = new() { Content = "复制", IsEnabled = false };
    public ComboBox NetworkChoice { get; } = new() { Header = "局域网网卡", HorizontalAlignment = HorizontalAlignment.Stretch };
    public Expander ManualBox { get; } = new()
    {
        Header = "朋友的地址（手动填写）", IsExpanded = true,
        HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch
    };
    public TextBox AddressBox { get; } = new() { PlaceholderText = "IPv6 或 IPv4 地址，例如 240e::1" };
    public TextBox PortBox { get; } = new() { Header = "端口", Text = "25566" };
    public TextBox ServerBox { get; } = new() { Header = "协调服务器", PlaceholderText = "wss://…" };
    public PasswordBox AccessBox { get; } = new() { Header = "服务访问码" };
    public TextBox ShareBox { get; } = new() { TextWrapping = TextWrapping.Wrap };
    public TextBox PinBox { get; } = new();
    public ObservableCollection<WorldItem> DiscoveredWorlds { get; } = [];

    public void OpenConnectionDrawer()
    {
        ConnectionPane.Visibility = Visibility.Visible;
        Drawer.IsPaneOpen = true;
    }

    public void SetConnectionMode(ConnectionMode value)
    {
        mode = value;
        modeButtons[(int)value].IsChecked = true;
        UpdateConnectionUi();
    }

    /// <summary>True: the joining player, who shares a generated PIN. False: the player with the LAN game.</summary>
    public void SetRole(bool joining)
    {
        sharing = joining;
        roleButtons[joining ? 0 : 1].IsChecked = true;
        UpdateConnectionUi();
    }

    /// <summary>
    /// Starts a session from the pane's inputs and returns once it is running, not when it ends.
    /// With rethrow, invalid input throws to the caller (scripted checks); without it (the button)
    /// the reason is shown in the state card. A running session is replaced.
    /// </summary>
    public async Task StartAsync(bool rethrow)
    {
        await Release();
        try { Begin(); }
        catch (Exception ex) when (!rethrow) { ShowState("无法开始", ex.Message); }
    }

    /// <summary>Ends the session and releases its ports; clears the PIN, sharing actions and worlds. Safe to repeat.</summary>
    public async Task StopAsync()
    {
        var stopped = await Release();
        PinBox.Text = "";
        if (sharing) ShareBox.Text = "";
        CopyButton.IsEnabled = false;
        DiscoveredWorlds.Clear();
        UpdateConnectionUi();
        if (stopped) ShowState(Ended, "已停止");
    }

    private ScrollViewer BuildHome()
    {
        StateTitle.Foreground = PathText.Foreground = stateDetail.Foreground = logText.Foreground = text;
        var open = Hook(Accent(Plain("连接设置")));
        open.HorizontalAlignment = HorizontalAlignment.Left;
        open.Click += (_, _) => OpenConnectionDrawer();
        DiscoveredWorlds.CollectionChanged += (_, _) => RenderWorlds();
        RenderWorlds();
        var logBox = new Expander
        {
            Header = "连接日志", Content = logText,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        return Page(Card(StateTitle, stateDetail, PathText, open), Card(Label("发现的世界", 18, true), worldList), Card(logBox));
    }

    private void BuildConnectionPane()
    {
        var close = Hook(Plain("关闭"));
        close.Click += (_, _) => Drawer.IsPaneOpen = false;
        Grid.SetColumn(close, 1);
        var header = new Grid
        {
            Margin = new Thickness(0, 0, 12, 0),
            ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } },
            Children = { Label("连接设置", 20, true), close }
        };
        ManualBox.Content = AddressBox;
        var fields = new StackPanel { Spacing = 12, Margin = new Thickness(0, 12, 12, 12) };
        fields.Children.Add(Label("连接方式", 13));
        fields.Children.Add(Choices(modeButtons, "mode", Orientation.Horizontal, i => { if (mode != (ConnectionMode)i) SetConnectionMode((ConnectionMode)i); }));
        fields.Children.Add(Label("我的身份", 13));
        fields.Children.Add(Choices(roleButtons, "role", Orientation.Vertical, i => { if (sharing != (i == 0)) SetRole(i == 0); }));
        foreach (var field in new UIElement[] { NetworkChoice, ManualBox, PortBox, ipv4Box, ServerBox, AccessBox, ShareBox, PinBox, Hook(CopyButton) })
            fields.Children.Add(field);
        var scroller = new ScrollViewer { Content = fields };
        Hook(Accent(StartButton)).Margin = new Thickness(0, 8, 12, 0);
        StartButton.Click += async (_, _) => { if (session is null) await StartAsync(false); else await StopAsync(); };
        CopyButton.Click += (_, _) => Copy();
        Grid.SetRow(scroller, 1);
        Grid.SetRow(StartButton, 2);
        ConnectionPane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ConnectionPane.RowDefinitions.Add(new RowDefinition());
        ConnectionPane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ConnectionPane.Children.Add(header);
        ConnectionPane.Children.Add(scroller);
        ConnectionPane.Children.Add(StartButton);

        try { foreach (var nic in LanInterface.All()) NetworkChoice.Items.Add(nic); }
        catch (System.Net.NetworkInformation.NetworkInformationException ex) { Log("无法列出网卡：" + ex.Message); }
        if (NetworkChoice.Items.Count > 0) NetworkChoice.SelectedIndex = 0;
        modeButtons[0].IsChecked = roleButtons[0].IsChecked = true;
        UpdateConnectionUi();
        // A closed window must not keep ports or links open.
        Closed += (_, _) => _ = Release();
    }

    private Button Accent(Button button)
    {
        button.Background = accent;
        button.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.Padding = new Thickness(16, 10, 16, 10);
        return button;
    }

    private StackPanel Choices(RadioButton[] buttons, string group, Orientation orientation, Action<int> choose)
    {
        var panel = new StackPanel { Orientation = orientation, Spacing = 8 };
        for (var i = 0; i < buttons.Length; i++)
        {
            var index = i;
            buttons[i].GroupName = group;
            buttons[i].MinWidth = 0;
            buttons[i].Checked += (_, _) => choose(index);
            panel.Children.Add(Hook(buttons[i]));
        }
        return panel;
    }

    private void UpdateConnectionUi()
    {
        var direct = mode == ConnectionMode.Direct;
        var creator = sharing && !direct;
        Show(ManualBox, direct);
        Show(AddressBox, direct);
        Show(PortBox, direct);
        Show(ipv4Box, direct && sharing);
        Show(ServerBox, creator);
        Show(AccessBox, creator);
        Show(ShareBox, !direct);
        // The sharer only listens, so the friend's address is for the LAN role.
        ManualBox.IsEnabled = !sharing;
        // The PIN is generated when sharing, and comes inside the share string in the smart modes.
        PinBox.IsReadOnly = sharing || !direct;
        PinBox.Header = sharing ? "PIN（开始后自动生成）" : direct ? "朋友发来的 PIN" : "PIN（来自分享信息）";
        ShareBox.IsReadOnly = sharing;
        ShareBox.Header = sharing ? "分享信息（生成后发给朋友）" : "粘贴朋友发来的完整分享信息";
        PathText.Text = mode switch
        {
            ConnectionMode.Direct => "直连：朋友直接连到你的 IPv6 / IPv4 地址和端口",
            ConnectionMode.Automatic => "自动：经协调服务器配对，优先 UDP 直连，不通时改走加密中继",
            _ => "仅中继：全部流量经协调服务器中继，内容端到端加密"
        };
        StartButton.Content = session is not null ? "停止连接" : sharing ? "生成分享并等待朋友" : "连接朋友并共享世界";
        foreach (var button in modeButtons.Concat(roleButtons)) button.IsEnabled = session is null;
    }

    private static void Show(UIElement element, bool visible) =>
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Reads and checks every input first, so invalid input throws before anything changes.</summary>
    private void Begin()
    {
        var direct = mode == ConnectionMode.Direct;
        var role = sharing;
        var nic = NetworkChoice.SelectedItem as LanInterface
            ?? (direct && role ? Loopback : throw new ArgumentException("请选择局域网网卡"));
        var offer = direct || role ? null : SmartOffer.Parse(ShareBox.Text);
        var pin = role ? Protocol.NewPin() : offer?.Pin ?? PinBox.Text.Trim();
        Protocol.Pin(pin);
        var port = direct ? Port() : 0;
        var host = AddressBox.Text.Trim();
        if (direct && !role && host.Length == 0) throw new ArgumentException("请填写朋友的地址");
        var server = ServerBox.Text.Trim();
        if (!direct && role && server.Length == 0) throw new ArgumentException("请填写协调服务器地址");
        var (access, relay, ipv4Only) = (AccessBox.Password, mode == ConnectionMode.Relay, ipv4Box.IsChecked == true);

        var gen = ++generation;
        Action<string> trace = message => OnUi(gen, () => Log(message));
        Func<CancellationToken, Task<IStreamLink>>? link = direct ? null : async ct => await SmartLink.Connect(
            role, server, access, offer, pin, nic, relay,
            code => OnUi(gen, () => { ShareBox.Text = code; CopyButton.IsEnabled = true; }), trace, ct);
        var current = session = new Session(trace, s => OnUi(gen, () => ShowStatus(s)), w => OnUi(gen, () => ShowWorld(w)), link);
        PinBox.Text = pin;
        if (role && !direct) ShareBox.Text = "";
        CopyButton.IsEnabled = role && direct;
        DiscoveredWorlds.Clear();
        ShowState("正在启动", direct ? "准备直连" : "正在连接协调服务器");
        UpdateConnectionUi();
        // The session runs on the pool, so its network work never waits on the UI thread.
        _ = Watch(gen, Task.Run(() => role ? current.Share(pin, port, nic, ipv4Only) : current.Join(host, pin, port, nic)));
    }

    private int Port() => int.TryParse(PortBox.Text.Trim(), out var port) && port is > 0 and < 65536
        ? port : throw new ArgumentException("端口应为 1–65535 的数字");

    /// <summary>Reports a session that failed or ended by itself, unless a newer start or a stop replaced it.</summary>
    private async Task Watch(int gen, Task run)
    {
        try { await run; }
        catch (Exception ex) { if (gen == generation) ShowState(Ended, ex.Message); }
        if (gen != generation) return;
        session = null;
        CopyButton.IsEnabled = false;
        UpdateConnectionUi();
    }

    /// <summary>Drops the current session's callbacks and disposes it; returns whether there was one.</summary>
    private async Task<bool> Release()
    {
        generation++;
        var old = session;
        session = null;
        if (old is null) return false;
        await old.DisposeAsync();
        return true;
    }

    private void OnUi(int gen, Action action) => DispatcherQueue.TryEnqueue(() => { if (gen == generation) action(); });

    /// <summary>
    /// Status reads "state → detail（more）"; only the three session states change the card,
    /// anything else (such as a mapped world) goes to the log.
    /// </summary>
    private void ShowStatus(string status)
    {
        var arrow = status.IndexOf('→');
        var state = arrow < 0 ? "" : status[..arrow].Trim();
        if (state is Waiting or Connected or Ended) ShowState(state, status[(arrow + 1)..].Trim());
        Log(status);
    }

    private void ShowState(string title, string detail)
    {
        StateTitle.Text = title;
        stateDetail.Text = detail;
    }

    private void ShowWorld(WorldNotice notice)
    {
        var index = DiscoveredWorlds.ToList().FindIndex(w => w.Key == notice.Key);
        if (!notice.Available)
        {
            if (index >= 0) DiscoveredWorlds.RemoveAt(index);
            return;
        }
        var endpoint = IPAddress.TryParse(notice.Host, out var address)
            ? new IPEndPoint(address, notice.Port).ToString() : $"{notice.Host}:{notice.Port}";
        var item = new WorldItem(notice.Key, notice.Title, endpoint);
        if (index >= 0) DiscoveredWorlds[index] = item;
        else DiscoveredWorlds.Add(item);
    }

    private void RenderWorlds()
    {
        worldList.Children.Clear();
        if (DiscoveredWorlds.Count == 0)
            worldList.Children.Add(Label("还没有世界。连接成功后，局域网中开放的 Minecraft 世界会出现在这里。", 13));
        foreach (var world in DiscoveredWorlds)
        {
            var where = new TextBlock { Text = (sharing ? "多人游戏 → 直接连接：" : "已共享给朋友：") + world.Endpoint, IsTextSelectionEnabled = true, Foreground = text };
            worldList.Children.Add(new StackPanel { Spacing = 2, Children = { Label(world.Title, 15, true), where } });
        }
    }

    private void Copy()
    {
        var package = new DataPackage();
        package.SetText(mode == ConnectionMode.Direct ? PinBox.Text : ShareBox.Text);
        Clipboard.SetContent(package);
        Log("已复制到剪贴板");
    }

    private void Log(string line)
    {
        lines.Enqueue($"{DateTime.Now:HH:mm:ss} {line}");
        while (lines.Count > 80) lines.Dequeue();
        logText.Text = string.Join("\n", lines);
    }
}
