/*
 * The main window's native frame. Glass is the system-hosted desktop acrylic backdrop ("host"),
 * or "none" for the plain surface; MaterialChanges counts real backdrop swaps. The caption is
 * removed by extending content into the title bar. Windows 11 rounds the corners through DWM;
 * Windows 10 gets a rounded window region around the client area ("region" mode), rebuilt only
 * when the client geometry, maximized state or DPI changes. Inspect, CornersClipped and Scale read
 * back what Win32 reports.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace LanPin.Desktop;

/// <summary>
/// The caption's state and where the client area starts, in pixels from the window's visible
/// top-left edge.
/// </summary>
internal sealed record FrameInfo(bool WindowCaptionVisible, int ClientLeft, int ClientTop);

internal sealed class NativeFrame
{
    private const int WsCaption = 0x00C00000, GwlStyle = -16, NullRegion = 1;
    private const int DwmwaExtendedFrameBounds = 9, DwmwaWindowCornerPreference = 33, DwmwcpRound = 2;

    private readonly Window window;
    private readonly nint hwnd;
    private (Rect Client, bool Maximized, uint Dpi)? geometry;

    public NativeFrame(Window window)
    {
        this.window = window;
        hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
        window.ExtendsContentIntoTitleBar = true;
        Mode = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000) ? "dwm" : "region";
        if (Mode == "dwm")
        {
            var round = DwmwcpRound;
            DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref round, sizeof(int));
        }
        window.SizeChanged += (_, _) => Update();
    }

    /// <summary>"host" while the acrylic backdrop is set, "none" otherwise.</summary>
    public string Material { get; private set; } = "none";
    public int MaterialChanges { get; private set; }
    public bool HostActive => window.SystemBackdrop is not null;
    /// <summary>"dwm" (Windows 11 rounds the corners) or "region" (a rounded window region).</summary>
    public string Mode { get; }
    public int UpdateCount { get; private set; }

    /// <summary>Swaps the backdrop only when the material actually changes.</summary>
    public void SetGlass(bool on)
    {
        var material = on && DesktopAcrylicController.IsSupported() ? "host" : "none";
        if (material == Material) return;
        window.SystemBackdrop = material == "host" ? new DesktopAcrylicBackdrop() : null;
        Material = material;
        MaterialChanges++;
    }

    public void Update()
    {
        (Rect Client, bool Maximized, uint Dpi) now = (Client(), IsZoomed(hwnd), GetDpiForWindow(hwnd));
        if (geometry == now) return;
        geometry = now;
        UpdateCount++;
        if (Mode != "region") return;
        // A maximized window fills the screen edge to edge, so it keeps square corners.
        if (now.Maximized) { SetWindowRgn(hwnd, 0, true); return; }
        var client = now.Client;
        var diameter = (int)Math.Round(16 * now.Dpi / 96.0);
        // The region covers exactly the client area, so the frame's borders never show. Right and
        // bottom take +1 because CreateRoundRectRgn leaves out its last row and column.
        var region = CreateRoundRectRgn(client.Left, client.Top, client.Right + 1, client.Bottom + 1, diameter, diameter);
        // On success the system owns the region; it is freed here only if it was refused.
        if (SetWindowRgn(hwnd, region, true) == 0) DeleteObject(region);
    }

    public FrameInfo Inspect()
    {
        var client = Client();
        Rect visible;
        var region = CreateRectRgn(0, 0, 0, 0);
        try
        {
            // The visible edge is the applied region's box if there is one, otherwise DWM's frame
            // bounds, which leave out the invisible resize borders.
            if (GetWindowRgn(hwnd, region) > NullRegion) GetRgnBox(region, out visible);
            else
            {
                GetWindowRect(hwnd, out var window);
                DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out var bounds, Marshal.SizeOf<Rect>());
                visible = new Rect(bounds.Left - window.Left, bounds.Top - window.Top, bounds.Right - window.Left, bounds.Bottom - window.Top);
            }
        }
        finally { DeleteObject(region); }
        var top = client.Top - visible.Top;
        // A system caption shows only if the window has one and the client starts below the top edge.
        var caption = (GetWindowLongW(hwnd, GwlStyle) & WsCaption) == WsCaption && top > 0;
        return new FrameInfo(caption, client.Left - visible.Left, top);
    }

    /// <summary>True when the window region leaves out the client area's four corner pixels but keeps its centre.</summary>
    public bool CornersClipped()
    {
        var region = CreateRectRgn(0, 0, 0, 0);
        try
        {
            if (GetWindowRgn(hwnd, region) <= NullRegion) return false;
            var c = Client();
            int right = c.Right - 1, bottom = c.Bottom - 1;
            return !PtInRegion(region, c.Left, c.Top) && !PtInRegion(region, right, c.Top) &&
                !PtInRegion(region, c.Left, bottom) && !PtInRegion(region, right, bottom) &&
                PtInRegion(region, (c.Left + c.Right) / 2, (c.Top + c.Bottom) / 2);
        }
        finally { DeleteObject(region); }
    }

    /// <summary>The window's display scale: 1 at 96 DPI, 1.5 at 144 DPI.</summary>
    public static double Scale(Window window)
    {
        var dpi = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(window));
        return dpi == 0 ? 1 : dpi / 96.0;
    }

    /// <summary>The client rectangle in window coordinates (relative to the window's top-left corner).</summary>
    private Rect Client()
    {
        GetWindowRect(hwnd, out var window);
        GetClientRect(hwnd, out var size);
        var origin = new Point();
        ClientToScreen(hwnd, ref origin);
        var left = origin.X - window.Left;
        var top = origin.Y - window.Top;
        return new Rect(left, top, left + size.Right, top + size.Bottom);
    }

    [StructLayout(LayoutKind.Sequential)]
    private record struct Rect(int Left, int Top, int Right, int Bottom);

    [StructLayout(LayoutKind.Sequential)]
    private struct Point { public int X, Y; }

    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint hwnd, ref Point point);
    [DllImport("user32.dll")] private static extern bool IsZoomed(nint hwnd);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern int GetWindowLongW(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);
    [DllImport("user32.dll")] private static extern int GetWindowRgn(nint hwnd, nint region);
    [DllImport("gdi32.dll")] private static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);
    [DllImport("gdi32.dll")] private static extern nint CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")] private static extern int GetRgnBox(nint region, out Rect rect);
    [DllImport("gdi32.dll")] private static extern bool PtInRegion(nint region, int x, int y);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint handle);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out Rect value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
}
