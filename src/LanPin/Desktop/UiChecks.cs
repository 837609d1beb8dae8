/*
 * Drives a live main window through a scripted UI self-test and saves PNG screenshots along the
 * way. It covers role and connection-mode controls, wallpaper import and reset, appearance bounds
 * and persistence, theme, motion, backdrop and frame behaviour, and it ends with a loopback
 * network run. Check is the single gate: each failed condition throws and stops Run, and each pass
 * is appended to a report file. NetworkFlow opens two more windows that pair over IPv6 loopback,
 * discover an announced world and echo a random payload through the tunnel. Snapshot and Fixture
 * share the same in-memory PNG encoding path.
 */
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace LanPin.Desktop;

internal static class UiChecks
{
  /// <summary>
  /// Names of passed checks in order, rewritten to the report file after every pass so a partial
  /// list survives a failure.
  /// </summary>
  private static readonly List<string> results = [];
  private static string report = "";

  public static async Task Run(MainWindow window, string output)
  {
    output = Path.GetFullPath(output);
    Directory.CreateDirectory(output);
    report = Path.Combine(output, "ui-check-result.txt");
    // Direct mode is fixed first so the role and PIN checks below see the direct-connection
    // controls.
    window.SetConnectionMode(ConnectionMode.Direct);
    Check(typeof(Window).Assembly.GetName().Name == "Microsoft.WinUI" && window != null, "Window and controls run on actual WinUI 3");
    Check(!AppDomain.CurrentDomain.GetAssemblies().Any(x =>
    {
      var n = x.GetName().Name;
      return n is "PresentationFramework" or "PresentationCore";
    }), "WPF assemblies are not loaded");
    Check(window.ExtendsContentIntoTitleBar, "Content extends into the native WinUI title bar");
    Check(window.Frame.Material is "host" or "acrylic", "Window uses the adopted ChatAIBox glass renderer");
    Check(window.StartButton != null && window.Drawer != null, "Connections use native WinUI controls and SplitView");
    Check(!window.Drawer.IsPaneOpen, "Home starts with connection parameters hidden");
    // Glass is turned off before the first screenshot.
    window.SetPreviewAppearance(window.CurrentAppearance with { DesktopGlass = false });
    await Snapshot(window, Path.Combine(output, "01-home.png"));

    window.OpenConnectionDrawer();
    await Snapshot(window, Path.Combine(output, "02-connection.png"));
    Check(window.Drawer.IsPaneOpen && window.ConnectionPane.Visibility == Visibility.Visible, "Primary action opens the connection pane");
    Check(window.PinBox.IsReadOnly && window.StartButton.Content.ToString()!.Contains("生成分享"), "Joining player has a generated read-only PIN");
    window.SetRole(false);
    Check(!window.PinBox.IsReadOnly && window.ManualBox.IsEnabled, "LAN access role accepts a PIN and a manual endpoint");
    window.ShowPage(1);
    Check(!window.Drawer.IsPaneOpen, "Page changes dismiss the native pane");
    await Snapshot(window, Path.Combine(output, "03-appearance.png"));

    var fixture = Path.Combine(output, "fixture.png");
    await Fixture(fixture);
    // Hashing the fixture before import lets the check below prove that import never writes to the
    // source file.
    var originalHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(fixture)));
    await window.ImportWallpaperAsync(fixture);
    Check(window.CurrentAppearance.Wallpaper != fixture && File.Exists(window.CurrentAppearance.Wallpaper),
      "Wallpaper import creates a managed copy");
    Check(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(fixture))) == originalHash,
      "Wallpaper import leaves the original file unchanged");

    window.SetPreviewAppearance(window.CurrentAppearance with
    {
      Blur = 12, Shade = 0.4, WallpaperBlend = 0.28, PanelOpacity = 0.8, ReduceMotion = true
    });
    await window.RefreshWallpaperAsync();
    // A fresh store reads the profile directory from disk, so this tests what was saved rather
    // than the window's in-memory state.
    var profile = new AppearanceStore(Path.Combine(output, "profile"));
    var saved = profile.Load();
    Check(saved.Blur == 12 && saved.Shade == 0.4 && saved.ReduceMotion && saved.WallpaperBlend == 0.28,
      "Appearance and reduced-motion preferences persist");
    var photo = await PhotoData.ReadAsync(fixture);
    // The clone is taken before blurring so an in-place change to photo.Pixels would show up as a
    // mismatch.
    var before = (byte[])photo.Pixels.Clone();
    var blurred = await Task.Run(() => photo.Blur(12));
    Check(photo.Pixels.AsSpan().SequenceEqual(before) && !blurred.AsSpan().SequenceEqual(before),
      "Background blur changes a separate pixel buffer and preserves the original");
    window.SetRole(true);
    window.ShowPage(0);
    await Snapshot(window, Path.Combine(output, "04-wallpaper.png"));
    var reopened = new MainWindow(profile, true);
    reopened.Activate();
    await reopened.Loaded;
    Check(reopened.WallpaperImage.Source != null, "Managed wallpaper reloads in a new WinUI window");
    reopened.Close();

    var invalid = Path.Combine(output, "invalid.png");
    await File.WriteAllTextAsync(invalid, "not an image");
    var previous = window.CurrentAppearance.Wallpaper;
    var rejected = false;
    // Any exception counts as rejection; the wallpaper path captured just before must still be
    // current afterwards.
    try { await window.ImportWallpaperAsync(invalid); } catch { rejected = true; }
    Check(rejected && window.CurrentAppearance.Wallpaper == previous,
      "Invalid image is rejected without replacing the previous wallpaper");
    window.ResetWallpaper();
    Check(window.WallpaperImage.Source == null && File.Exists(fixture),
      "Reset clears the wallpaper without deleting the source image");
    // Out-of-range inputs must be clamped: Blur 999 becomes 24, Shade -1 becomes 0.2,
    // WallpaperBlend 9 becomes 0.8 and PanelOpacity 3 becomes 0.95.
    window.SetPreviewAppearance(new Appearance { Blur = 999, Shade = -1, WallpaperBlend = 9, PanelOpacity = 3 });
    var bounded = window.CurrentAppearance;
    Check(bounded != null && bounded.Blur == 24 && bounded.Shade == 0.2 && bounded.WallpaperBlend == 0.8 && bounded.PanelOpacity == 0.95,
      "Persisted appearance values are bounded");
    window.SetPreviewAppearance(new Appearance { DesktopGlass = false });
    Check(window.Frame.Material == "none", "Turning glass off hides the native backdrop");
    window.SetPreviewAppearance(new Appearance { DesktopGlass = true });
    Check(window.Frame.Material is "host" or "acrylic", "Turning glass on restores the adopted native backdrop");
    // MaterialChanges acts as a generation counter, so an unchanged value after the loop means no
    // backdrop was rebuilt.
    var materialGeneration = window.Frame.MaterialChanges;
    for (var i = 0; i < 100; i++)
      window.SetPreviewAppearance(window.CurrentAppearance with { Shade = 0.2 + (i % 60) / 100.0 });
    Check(materialGeneration == window.Frame.MaterialChanges,
      "One hundred mask changes do not recreate the native backdrop");
    var frameClient = window.Frame.Inspect();
    Check(!frameClient.WindowCaptionVisible && frameClient.ClientLeft == 0 && frameClient.ClientTop == 0,
      "Caption is removed and client content reaches the top and left window edges");
    // Builds below 22000 are Windows 10, where the host-backdrop layer must be active.
    if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
      Check(window.Frame.HostActive, "Windows 10 uses the validated independent host-backdrop layer");

    window.SetPreviewAppearance(window.CurrentAppearance with {
      Theme = "dark",
      DesktopGlass = false,
      ReduceMotion = false
    });
    // The delay gives the theme switch time to reach brushes before Foreground is inspected.
    await Task.Delay(200);
    // A red channel above 160 means light text on the dark surface; the light-theme check below
    // expects below 100.
    Check(window.IsDark && window.StateTitle.Foreground is SolidColorBrush { Color.R: > 160 },
      "Dark theme updates the root and readable text resources");
    await Snapshot(window, Path.Combine(output, "07-dark-home.png"));
    window.ShowPage(1);
    await Snapshot(window, Path.Combine(output, "08-dark-settings.png"));
    Check(new AppearanceStore(Path.Combine(output, "profile")).Load().Theme == "dark",
      "Theme selection persists in the existing appearance profile");
    window.SetPreviewAppearance(window.CurrentAppearance with { Theme = "light" });
    await Task.Delay(200);
    Check(!window.IsDark && window.StateTitle.Foreground is SolidColorBrush { Color.R: < 100 },
      "Light theme restores readable light-surface text resources");

    // The entrance counter is sampled before a page change so the check can tell whether an
    // animation ran.
    var entrancesBefore = window.EntranceAnimations;
    window.ShowPage(0);
    Check(window.EntranceAnimations > entrancesBefore && window.LastMotionMilliseconds == 250,
      "Page changes run a native 250 ms eased entrance animation");
    Check(window.MotionButtonCount >= 10,
      "Shell and connection buttons have pointer and press motion hooks");
    window.SetPreviewAppearance(window.CurrentAppearance with { ReduceMotion = true });
    entrancesBefore = window.EntranceAnimations;
    window.ShowPage(1);
    Check(window.EntranceAnimations == entrancesBefore && window.LastMotionMilliseconds == 0,
      "Reduced-motion preference suppresses custom entrance animations");

    window.SetPreviewAppearance(new Appearance { Theme = "dark", DesktopGlass = true });
    window.ShowPage(0);
    await Snapshot(window, Path.Combine(output, "09-dark-glass.png"));
    window.Frame.Update();
    // Corner clipping is checked only when the frame runs in region mode.
    if (window.Frame.Mode == "region")
      Check(window.Frame.CornersClipped(), "Native region excludes all four corners and retains the center");
    var updateCount = window.Frame.UpdateCount;
    // With unchanged geometry, none of the 1000 calls may bump UpdateCount.
    for (var i = 0; i < 1000; i++) window.Frame.Update();
    Check(updateCount == window.Frame.UpdateCount, "Unchanged geometry avoids one thousand redundant native region updates");
    // Sizes are multiplied by the display scale because Resize takes physical pixels; at scale
    // 1.5, 980 x 680 becomes 1470 x 1020.
    var scale = NativeFrame.Scale(window);
    window.AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(980 * scale), (int)(680 * scale)));
    await Task.Delay(200);
    window.OpenConnectionDrawer();
    // This waits for the pane to open before measuring button bounds.
    await Task.Delay(550);
    var startPoint = window.StartButton.TransformToVisual(window.Root).TransformPoint(new(0, 0));
    // The extra pixel on the right and bottom edges allows for fractional layout sizes.
    Check(startPoint.X >= 0 && startPoint.Y >= 0 &&
      startPoint.X + window.StartButton.ActualWidth <= window.Root.ActualWidth + 1 &&
      startPoint.Y + window.StartButton.ActualHeight <= window.Root.ActualHeight + 1,
      "Primary action remains fully inside the smallest supported window");
    await Snapshot(window, Path.Combine(output, "05-small.png"));
    window.AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(1200 * scale), (int)(800 * scale)));

    // Glass is turned off before the network run and the final home screenshot.
    window.SetPreviewAppearance(new Appearance { DesktopGlass = false });
    window.ShowPage(0);
    await NetworkFlow(output);
    await Snapshot(window, Path.Combine(output, "06-final-home.png"));

    window.SetPreviewAppearance(new Appearance { Theme = "dark", DesktopGlass = false });
    window.ShowPage(0);
    window.SetRole(true);
    window.SetConnectionMode(ConnectionMode.Automatic);
    Check(window.AddressBox.Visibility == Visibility.Collapsed && window.ServerBox.Visibility == Visibility.Visible,
      "Automatic mode hides direct IP input and exposes creator coordinator settings");
    Check(window.ShareBox.IsReadOnly && window.AccessBox != null, "Creator shares generated information and keeps service access code masked");
    // The coordinator field is filled so the share screenshot shows a populated server entry.
    window.ServerBox.Text = "wss://coord.example/lanpin/connect";
    window.OpenConnectionDrawer();
    await Snapshot(window, Path.Combine(output, "10-smart-share.png"));
    window.SetRole(false);
    Check(!window.ShareBox.IsReadOnly && window.ServerBox.Visibility == Visibility.Collapsed && window.AccessBox.Visibility == Visibility.Collapsed,
      "LAN access role needs only the full share string, not coordinator administrator access");
    await Snapshot(window, Path.Combine(output, "11-smart-join.png"));
    window.SetRole(true);
    window.SetConnectionMode(ConnectionMode.Relay);
    Check(window.PathText.Text.Contains("中继"), "Relay-only mode is visible in connection status");
    window.SetConnectionMode(ConnectionMode.Automatic);
    // The pane is closed so the last screenshot shows the home page without it.
    window.Drawer.IsPaneOpen = false;
    await Snapshot(window, Path.Combine(output, "12-v060-dark-home.png"));

    await File.WriteAllLinesAsync(report, results);
  }

  /// <summary>
  /// Failure throws with the check name as its message, which aborts Run. Success rewrites the
  /// whole report so it always lists every pass so far.
  /// </summary>
  private static void Check(bool ok, string name)
  {
    if (!ok) throw new Exception(name);
    results.Add("PASS " + name);
    File.WriteAllLines(report, results);
  }

  /// <summary>
  /// Renders the window root to BGRA8 premultiplied pixels, encodes them as PNG in memory and
  /// writes the file.
  /// </summary>
  private static async Task Snapshot(MainWindow window, string path)
  {
    // The delay gives layout and the 250 ms entrance motion time to finish before capture.
    await Task.Delay(550);
    var render = new RenderTargetBitmap();
    await render.RenderAsync(window.Root, 1200, 800);
    var buffer = await render.GetPixelsAsync();
    var pixels = new byte[(int)buffer.Length];
    using (var pixelReader = DataReader.FromBuffer(buffer))
      pixelReader.ReadBytes(pixels);
    using var data = new InMemoryRandomAccessStream();
    var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
      Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, data);
    encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
      Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
      (uint)render.PixelWidth, (uint)render.PixelHeight, 96, 96, pixels);
    await encoder.FlushAsync();
    // The stream is rewound after encoding so the whole PNG can be read back from offset zero.
    data.Seek(0);
    using var input = data.GetInputStreamAt(0);
    using var reader = new DataReader(input);
    await reader.LoadAsync((uint)data.Size);
    var png = new byte[data.Size];
    reader.ReadBytes(png);
    await File.WriteAllBytesAsync(path, png);
  }

  /// <summary>
  /// Writes a 1200 x 800 opaque gradient PNG used as the wallpaper and blur input.
  /// </summary>
  private static async Task Fixture(string path)
  {
    var bytes = new byte[1200 * 800 * 4];
    for (var y = 0; y < 800; y++)
      for (var x = 0; x < 1200; x++)
      {
        // Each pixel takes four bytes in BGRA order, so o is the blue byte's offset.
        var o = (y * 1200 + x) * 4;
        var u = x / 1200.0;
        var v = y / 800.0;
        // At the centre, x = 600 and y = 400 give u = v = 0.5, so blue is 125, green 130 and red
        // 155.
        bytes[o] = (byte)(95 + 60 * u);
        bytes[o + 1] = (byte)(105 + 50 * v);
        bytes[o + 2] = (byte)(200 - 90 * v);
        bytes[o + 3] = 255;
      }
    using var data = new InMemoryRandomAccessStream();
    var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
      Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, data);
    encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
      Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, 1200, 800, 96, 96, bytes);
    await encoder.FlushAsync();
    using var reader = new DataReader(data.GetInputStreamAt(0));
    await reader.LoadAsync((uint)data.Size);
    var png = new byte[data.Size];
    reader.ReadBytes(png);
    await File.WriteAllBytesAsync(path, png);
  }

  /// <summary>
  /// Polls every 40 ms until the predicate holds; when the token is cancelled, Task.Delay throws
  /// and ends the wait.
  /// </summary>
  private static async Task WaitFor(
    Func<bool> predicate, CancellationToken token)
  {
      while (!predicate())
        await Task.Delay(40, token);
  }

  /// <summary>
  /// Creates a sharing window and an access window, pairs them on IPv6 loopback and checks
  /// discovery, byte-exact forwarding and cleanup on stop.
  /// </summary>
  private static async Task NetworkFlow(string output)
  {
    // One 25-second deadline covers every wait and I/O call below, so a stalled step fails instead
    // of hanging.
    using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(25));
    var ct = deadline.Token;
    var joiner = new MainWindow(new AppearanceStore(Path.Combine(output, "joiner-profile")), true);
    var access = new MainWindow(new AppearanceStore(Path.Combine(output, "access-profile")), true);
    joiner.Activate();
    access.Activate();
    await Task.WhenAll(joiner.Loaded, access.Loaded);
    // A loopback interface with a /8 mask replaces each window's interface list, so discovery
    // stays on this machine.
    var nic = new LanInterface("Loopback test", System.Net.IPAddress.Loopback,
      System.Net.IPAddress.Parse("255.0.0.0"));
    foreach (var item in new[] { joiner, access })
    {
      item.NetworkChoice.Items.Clear();
      item.NetworkChoice.Items.Add(nic);
      item.NetworkChoice.SelectedIndex = 0;
    }

    // Binding to port 0 lets the OS choose a free port; the listener is stopped at once so the
    // sharing window can bind that port.
    var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.IPv6Loopback, 0);
    probe.Start();
    var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    // This listener stands in for the game server that the tunnel forwards to.
    var game = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
    game.Start();
    var gamePort = ((System.Net.IPEndPoint)game.LocalEndpoint).Port;
    try
    {
      joiner.SetConnectionMode(ConnectionMode.Direct);
      access.SetConnectionMode(ConnectionMode.Direct);
      joiner.AddressBox.Text = "::1";
      joiner.PortBox.Text = port.ToString();
      await joiner.StartAsync(true);
      // Waits until the sharing window shows its waiting-for-a-friend status.
      await WaitFor(() => joiner.StateTitle.Text == "等待朋友接入", ct);
      // Dashes are ignored, so the PIN must be exactly 32 characters.
      Check(joiner.PinBox.Text.Replace("-", "").Length == 32 && joiner.CopyButton.IsEnabled,
        "WinUI share action generates a 128-bit PIN and enables copying");

      access.SetRole(false);
      access.AddressBox.Text = "::1";
      access.PortBox.Text = port.ToString();
      access.PinBox.Text = joiner.PinBox.Text;
      await access.StartAsync(true);
      await WaitFor(() => joiner.StateTitle.Text == "已安全连接" &&
        access.StateTitle.Text == "已安全连接", ct);
      Check(true, "Two WinUI window controllers pair through real IPv6 TLS");

      // Announcements repeat every 150 ms until both windows list a world, within the shared
      // deadline.
      while (joiner.DiscoveredWorlds.Count == 0 || access.DiscoveredWorlds.Count == 0)
      {
        await Discovery.Announce(nic, "WinUI integration world", gamePort, ct);
        await Task.Delay(150, ct);
      }
      Check(joiner.DiscoveredWorlds.Count == 1 && access.DiscoveredWorlds.Count == 1,
        "Real Minecraft-format multicast populates both native world lists");
      var endpoint = System.Net.IPEndPoint.Parse(joiner.DiscoveredWorlds.Single().Endpoint);
      // The listed port must differ from the game port, which shows clients are sent to the local
      // tunnel listener and not to the game itself.
      Check(endpoint.Port != gamePort && endpoint.Address.Equals(System.Net.IPAddress.Loopback),
        "World entry exposes the actual local tunnel endpoint");

      var payload = System.Security.Cryptography.RandomNumberGenerator.GetBytes(65536);
      var received = new byte[payload.Length];
      // The echo task accepts one connection, reads exactly the 64 KiB payload and writes it back
      // unchanged.
      var echo = Task.Run(async () =>
      {
        using var accepted = await game.AcceptTcpClientAsync(ct);
        var data = new byte[payload.Length];
        var stream = accepted.GetStream();
        await stream.ReadExactlyAsync(data, ct);
        await stream.WriteAsync(data, ct);
      }, ct);
      // IPv4 is used because the advertised endpoint is IPv4 loopback.
      using (var client = new System.Net.Sockets.TcpClient(
        System.Net.Sockets.AddressFamily.InterNetwork))
      {
        await client.ConnectAsync(endpoint, ct);
        var clientStream = client.GetStream();
        await clientStream.WriteAsync(payload, ct);
        await clientStream.ReadExactlyAsync(received, ct);
      }
      await echo;
      Check(payload.AsSpan().SequenceEqual(received),
        "WinUI-started tunnel forwards exact game TCP payload bytes");

      await joiner.StopAsync();
      await access.StopAsync();
      Check(joiner.PinBox.Text.Length == 0 && access.PinBox.Text.Length == 0 &&
        !joiner.CopyButton.IsEnabled && joiner.DiscoveredWorlds.Count == 0 &&
        access.DiscoveredWorlds.Count == 0,
        "Stop clears PIN, sharing actions and world lists in both WinUI windows");
      // Binding the same IPv6 port would throw if the tunnel still held it, so reaching the next
      // check proves the port was released.
      var releaseProbe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.IPv6Loopback, port);
      releaseProbe.Start();
      releaseProbe.Stop();
      Check(true, "Stop releases the IPv6 listening port");
    }
    finally
    {
      // Stopping again here runs after both success and failure; the windows are then closed and
      // the game listener stopped.
      await joiner.StopAsync();
      await access.StopAsync();
      game.Stop();
      joiner.Close();
      access.Close();
    }
  }
}
