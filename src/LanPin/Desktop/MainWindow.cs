/*
 * The main window, built in code (no XAML): a title strip, a two-page shell (0: home with the
 * connection state, discovered worlds and log; 1: appearance settings) and the connection pane
 * in a right-hand SplitView. Appearance changes are validated, applied to a few shared brushes,
 * the native frame and the wallpaper, and saved through AppearanceStore. Page entrances and
 * button presses get short motion unless reduced motion is on. The connection half of the
 * window is in MainWindow.Connection.cs.
 */
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage.Pickers;
using Windows.UI;

namespace LanPin.Desktop;

internal sealed partial class MainWindow : Window
{
    private const int MotionMilliseconds = 250;
    private static readonly (string Value, string Label)[] Themes = [("system", "跟随系统"), ("light", "浅色"), ("dark", "深色")];
    private static readonly (string Value, string Label)[] Palettes = [("Forest", "森林"), ("Dusk", "暮色"), ("Slate", "石板")];

    private readonly AppearanceStore store;
    /// <summary>
    /// Shared brushes: a theme or appearance change sets their colour and opacity, and every
    /// element that uses them follows without being rebuilt.
    /// </summary>
    private readonly SolidColorBrush text = new(), surface = new(), pane = new(), mask = new(), accent = new(), solid = new();
    /// <summary>Write the current appearance back into the settings controls.</summary>
    private readonly List<Action<Appearance>> syncs = [];
    private readonly FrameworkElement[] pages;
    private readonly Button[] nav;
    private readonly TextBlock appearanceNote;
    private Appearance appearance;
    /// <summary>The decoded wallpaper, kept so a blur change does not decode the file again.</summary>
    private (string Path, PhotoData Photo)? picture;
    /// <summary>Bumped by every wallpaper refresh; an older refresh that finishes late is dropped.</summary>
    private int wallpaperVersion;
    private bool syncing;

    public MainWindow(AppearanceStore store, bool check)
    {
        this.store = store;
        appearance = store.Load();
        // Scripted checks get a fixed title and a 1200 x 800 window, the size their screenshots render.
        Title = check ? "LanPin（界面自检）" : "LanPin";
        Frame = new NativeFrame(this);
        var scale = NativeFrame.Scale(this);
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)((check ? 1200 : 1100) * scale), (int)((check ? 800 : 740) * scale)));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = (int)(980 * scale);
            presenter.PreferredMinimumHeight = (int)(680 * scale);
        }

        WallpaperImage = new Image();
        var titleBar = new Grid { Height = 40, Children = { new TextBlock { Text = "LanPin", Margin = new Thickness(16, 10, 0, 0), FontWeight = FontWeights.SemiBold, Foreground = text } } };
        nav = [Hook(Plain("首页")), Hook(Plain("外观"))];
        appearanceNote = Label("", 13);
        pages = [BuildHome(), BuildAppearance()];
        var navPanel = new StackPanel { Margin = new Thickness(12, 8, 0, 12), Spacing = 8, Width = 72 };
        for (var i = 0; i < nav.Length; i++)
        {
            var index = i;
            nav[i].HorizontalAlignment = HorizontalAlignment.Stretch;
            nav[i].Click += (_, _) => ShowPage(index);
            navPanel.Children.Add(nav[i]);
        }
        var shell = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() }, Children = { navPanel } };
        foreach (var page in pages) { Grid.SetColumn(page, 1); shell.Children.Add(page); }
        BuildConnectionPane();
        Drawer = new SplitView
        {
            DisplayMode = SplitViewDisplayMode.Overlay,
            PanePlacement = SplitViewPanePlacement.Right,
            OpenPaneLength = 380,
            PaneBackground = pane,
            Pane = ConnectionPane,
            Content = shell
        };
        Grid.SetRow(Drawer, 1);
        var shade = new Rectangle { Fill = mask };
        Grid.SetRowSpan(WallpaperImage, 2);
        Grid.SetRowSpan(shade, 2);
        Root = new Grid
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition() },
            Children = { WallpaperImage, shade, titleBar, Drawer }
        };
        Content = Root;
        SetTitleBar(titleBar);

        Apply();
        ShowPage(0);
        var loaded = new TaskCompletionSource();
        Root.Loaded += (_, _) => loaded.TrySetResult();
        Loaded = LoadAsync(loaded.Task);
    }

    /// <summary>Completes once the root is loaded and the saved wallpaper (if any) is shown.</summary>
    public Task Loaded { get; }
    public NativeFrame Frame { get; }
    public Grid Root { get; }
    public SplitView Drawer { get; }
    public Image WallpaperImage { get; }
    public Appearance CurrentAppearance => appearance;
    public bool IsDark => appearance.Theme == "dark" ||
        appearance.Theme == "system" && Application.Current.RequestedTheme == ApplicationTheme.Dark;
    public int EntranceAnimations { get; private set; }
    public int LastMotionMilliseconds { get; private set; }
    public int MotionButtonCount { get; private set; }

    private async Task LoadAsync(Task rootLoaded)
    {
        await rootLoaded;
        Frame.Update();
        await ShowWallpaper();
    }

    public void ShowPage(int index)
    {
        Drawer.IsPaneOpen = false;
        for (var i = 0; i < pages.Length; i++)
        {
            pages[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
            nav[i].Opacity = i == index ? 1 : .6;
        }
        Enter(pages[index]);
    }

    /// <summary>Validates, applies and saves the appearance; the wallpaper is redrawn when it or the blur changed.</summary>
    public void SetPreviewAppearance(Appearance value)
    {
        if (Save(value)) _ = ShowWallpaper();
    }

    /// <summary>
    /// Copies the picture into the store and shows it. A picture that fails to decode throws
    /// before anything changes, so the previous wallpaper stays.
    /// </summary>
    public async Task ImportWallpaperAsync(string path)
    {
        var (copy, photo) = await store.ImportAsync(path);
        picture = (copy, photo);
        Save(appearance with { Wallpaper = copy });
        await RefreshWallpaperAsync();
    }

    /// <summary>Clears the wallpaper setting; neither the source picture nor the managed copy is deleted.</summary>
    public void ResetWallpaper() => SetPreviewAppearance(appearance with { Wallpaper = null });

    /// <summary>Draws the current wallpaper at the current blur, or clears the image if there is none.</summary>
    public async Task RefreshWallpaperAsync()
    {
        var version = ++wallpaperVersion;
        var (path, blur) = (appearance.Wallpaper, appearance.Blur);
        if (path is null)
        {
            picture = null;
            WallpaperImage.Source = null;
            return;
        }
        var photo = picture is { } known && known.Path == path ? known.Photo : await PhotoData.ReadAsync(path);
        if (version != wallpaperVersion) return;
        picture = (path, photo);
        var bitmap = await photo.ToBitmapAsync(blur);
        if (version == wallpaperVersion) WallpaperImage.Source = bitmap;
    }

    private async Task ShowWallpaper()
    {
        try { await RefreshWallpaperAsync(); }
        catch (Exception ex) { appearanceNote.Text = "壁纸无法显示：" + ex.Message; }
    }

    /// <summary>Applies and persists a validated appearance; returns whether the wallpaper needs redrawing.</summary>
    private bool Save(Appearance value)
    {
        var previous = appearance;
        appearance = value.Validated();
        Apply();
        try { store.Save(appearance); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { appearanceNote.Text = "外观设置未能保存：" + ex.Message; }
        return appearance.Wallpaper != previous.Wallpaper || appearance.Blur != previous.Blur;
    }

    private void Apply()
    {
        var a = appearance;
        syncing = true;
        try { foreach (var sync in syncs) sync(a); }
        finally { syncing = false; }
        Root.RequestedTheme = a.Theme switch { "dark" => ElementTheme.Dark, "light" => ElementTheme.Light, _ => ElementTheme.Default };
        var dark = IsDark;
        text.Color = dark ? Rgb(0xF2, 0xF5, 0xF3) : Rgb(0x17, 0x20, 0x1B);
        surface.Color = pane.Color = dark ? Rgb(0x1B, 0x22, 0x20) : Rgb(0xFB, 0xFC, 0xFB);
        surface.Opacity = a.PanelOpacity;
        pane.Opacity = Math.Max(a.PanelOpacity, .94);
        mask.Color = dark ? Rgb(0x0B, 0x0F, 0x0D) : Rgb(0xEE, 0xF2, 0xEF);
        mask.Opacity = a.Shade;
        solid.Color = dark ? Rgb(0x12, 0x17, 0x15) : Rgb(0xE9, 0xEE, 0xEA);
        accent.Color = a.Palette switch { "Dusk" => Rgb(0x7A, 0x4F, 0xB8), "Slate" => Rgb(0x44, 0x61, 0x7B), _ => Rgb(0x2E, 0x7D, 0x5B) };
        Frame.SetGlass(a.DesktopGlass);
        // The backdrop shows only through a transparent root; without glass the root is solid.
        Root.Background = Frame.Material == "none" ? solid : new SolidColorBrush(Colors.Transparent);
        // WallpaperBlend is how much of the glass shows through the wallpaper.
        WallpaperImage.Opacity = Frame.Material == "none" ? 1 : 1 - a.WallpaperBlend;
        WallpaperImage.Stretch = a.FitInside ? Stretch.Uniform : Stretch.UniformToFill;
        if (AppWindowTitleBar.IsCustomizationSupported())
        {
            AppWindow.TitleBar.ButtonForegroundColor = text.Color;
            AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
            AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        }
    }

    private static Color Rgb(byte r, byte g, byte b) => Color.FromArgb(255, r, g, b);

    /// <summary>A 250 ms eased fade and rise; with reduced motion the page just appears.</summary>
    private void Enter(UIElement page)
    {
        if (appearance.ReduceMotion)
        {
            LastMotionMilliseconds = 0;
            return;
        }
        var story = new Storyboard();
        story.Children.Add(Animate(page, "Opacity", 0, 1));
        story.Children.Add(Animate(page.RenderTransform, "Y", 16, 0));
        story.Begin();
        EntranceAnimations++;
        LastMotionMilliseconds = MotionMilliseconds;
    }

    private static DoubleAnimation Animate(DependencyObject target, string property, double from, double to)
    {
        var animation = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = new Duration(TimeSpan.FromMilliseconds(MotionMilliseconds)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        return animation;
    }

    /// <summary>
    /// Pointer and press motion: the button grows slightly under the pointer and shrinks while
    /// pressed. Handled events are included, since buttons handle their own presses.
    /// </summary>
    private T Hook<T>(T button) where T : ButtonBase
    {
        button.ScaleTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(120) };
        button.SizeChanged += (_, e) => button.CenterPoint = new Vector3((float)e.NewSize.Width / 2, (float)e.NewSize.Height / 2, 0);
        foreach (var (routed, size) in new[] { (UIElement.PointerEnteredEvent, 1.03f), (UIElement.PointerExitedEvent, 1f),
            (UIElement.PointerPressedEvent, .96f), (UIElement.PointerReleasedEvent, 1.03f), (UIElement.PointerCaptureLostEvent, 1f) })
            button.AddHandler(routed, new PointerEventHandler((_, _) =>
                button.Scale = appearance.ReduceMotion ? Vector3.One : new Vector3(size, size, 1)), true);
        MotionButtonCount++;
        return button;
    }

    private static Button Plain(string content) => new() { Content = content };

    private TextBlock Label(string value, double size = 14, bool strong = false) => new()
    {
        Text = value,
        FontSize = size,
        FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = text,
        TextWrapping = TextWrapping.Wrap
    };

    private Border Card(params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = 12 };
        foreach (var child in children) panel.Children.Add(child);
        return new Border { Background = surface, CornerRadius = new CornerRadius(12), Padding = new Thickness(20), Child = panel };
    }

    /// <summary>A scrolling page whose render transform carries the entrance motion.</summary>
    private static ScrollViewer Page(params UIElement[] cards)
    {
        var panel = new StackPanel { Spacing = 16, Margin = new Thickness(16, 8, 24, 24), MaxWidth = 820 };
        foreach (var card in cards) panel.Children.Add(card);
        return new ScrollViewer { Content = panel, RenderTransform = new TranslateTransform() };
    }

    private ScrollViewer BuildAppearance()
    {
        var panel = new StackPanel { Spacing = 12 };
        AddChoice(panel, "主题", Themes, a => a.Theme, (a, v) => a with { Theme = v });
        AddChoice(panel, "配色", Palettes, a => a.Palette, (a, v) => a with { Palette = v });
        AddSlider(panel, "壁纸模糊", 0, 24, 1, a => a.Blur, (a, v) => a with { Blur = v });
        AddSlider(panel, "遮罩浓度", .2, .8, .01, a => a.Shade, (a, v) => a with { Shade = v });
        AddSlider(panel, "面板不透明度", .4, .95, .01, a => a.PanelOpacity, (a, v) => a with { PanelOpacity = v });
        AddSlider(panel, "玻璃透出壁纸", 0, .8, .01, a => a.WallpaperBlend, (a, v) => a with { WallpaperBlend = v });
        AddToggle(panel, "桌面玻璃效果", a => a.DesktopGlass, (a, v) => a with { DesktopGlass = v });
        AddToggle(panel, "完整显示壁纸（不裁切）", a => a.FitInside, (a, v) => a with { FitInside = v });
        AddToggle(panel, "减少动态效果", a => a.ReduceMotion, (a, v) => a with { ReduceMotion = v });
        var import = Hook(Plain("选择壁纸…"));
        import.Click += async (_, _) => await PickWallpaper();
        var reset = Hook(Plain("清除壁纸"));
        reset.Click += (_, _) => ResetWallpaper();
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { import, reset } });
        panel.Children.Add(appearanceNote);
        return Page(Card(Label("外观", 22, true), panel));
    }

    private async Task PickWallpaper()
    {
        var picker = new FileOpenPicker();
        foreach (var type in new[] { ".png", ".jpg", ".jpeg", ".bmp" }) picker.FileTypeFilter.Add(type);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        if (await picker.PickSingleFileAsync() is not { } file) return;
        try
        {
            await ImportWallpaperAsync(file.Path);
            appearanceNote.Text = "";
        }
        catch (Exception ex) { appearanceNote.Text = "壁纸导入失败：" + ex.Message; }
    }

    /// <summary>
    /// The three setting helpers below push user edits through SetPreviewAppearance and register a
    /// sync that writes the applied value back; the syncing flag stops that write from echoing.
    /// </summary>
    private void AddChoice(Panel panel, string header, (string Value, string Label)[] options,
        Func<Appearance, string> get, Func<Appearance, string, Appearance> set)
    {
        var box = new ComboBox { Header = header, MinWidth = 220 };
        foreach (var (value, label) in options) box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        box.SelectionChanged += (_, _) =>
        {
            if (!syncing && box.SelectedItem is ComboBoxItem { Tag: string value }) SetPreviewAppearance(set(appearance, value));
        };
        syncs.Add(a => box.SelectedIndex = Array.FindIndex(options, o => o.Value == get(a)));
        panel.Children.Add(box);
    }

    private void AddSlider(Panel panel, string header, double min, double max, double step,
        Func<Appearance, double> get, Func<Appearance, double, Appearance> set)
    {
        var slider = new Slider { Header = header, Minimum = min, Maximum = max, StepFrequency = step, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left, Width = 420 };
        slider.ValueChanged += (_, e) => { if (!syncing) SetPreviewAppearance(set(appearance, e.NewValue)); };
        syncs.Add(a => slider.Value = get(a));
        panel.Children.Add(slider);
    }

    private void AddToggle(Panel panel, string header, Func<Appearance, bool> get, Func<Appearance, bool, Appearance> set)
    {
        var toggle = new ToggleSwitch { Header = header };
        toggle.Toggled += (_, _) => { if (!syncing) SetPreviewAppearance(set(appearance, toggle.IsOn)); };
        syncs.Add(a => toggle.IsOn = get(a));
        panel.Children.Add(toggle);
    }
}
