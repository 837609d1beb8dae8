/*
 * Stores appearance settings as indented JSON under a root folder. Load clamps every value into
 * range and keeps the wallpaper only if that file sits inside the root's wallpapers folder and
 * exists. Save validates too, then writes through a temporary file. ImportAsync checks a picture's
 * type and size, decodes it, and copies it into the wallpapers folder under a random name.
 */
using System.Text.Json;

namespace LanPin.Desktop;

public sealed record Appearance
{
    public string Theme { get; init; } = "system";
    public string? Wallpaper { get; init; }
    public string Palette { get; init; } = "Forest";
    public double Blur { get; init; } = 7;
    public double Shade { get; init; } = .45;
    public double PanelOpacity { get; init; } = .73;
    public bool DesktopGlass { get; init; } = true;
    public double WallpaperBlend { get; init; } = .22;
    public bool FitInside { get; init; }
    public bool ReduceMotion { get; init; }

    /// <summary>
    /// Non-finite input takes the fallback instead of a bound: a Blur of NaN becomes 7, while 30
    /// becomes 24.
    /// </summary>
    private static double Clamp(double value, double min, double max, double fallback)
        => double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;

    /// <summary>
    /// Unknown themes become "system" and unknown palettes "Forest". Wallpaper and the flags pass
    /// through unchanged.
    /// </summary>
    public Appearance Validated()
    {
        return this with
        {
            Theme = Theme is "light" or "dark" ? Theme : "system",
            Blur = Clamp(Blur, 0, 24, 7),
            Shade = Clamp(Shade, .2, .8, .45),
            PanelOpacity = Clamp(PanelOpacity, .4, .95, .73),
            WallpaperBlend = Clamp(WallpaperBlend, 0, .8, .22),
            Palette = Palette is "Dusk" or "Slate" ? Palette : "Forest"
        };
    }
}

public sealed class AppearanceStore
{
    public string Root { get; }
    public string ConfigPath => Path.Combine(Root, "appearance-v2.json");

    public AppearanceStore(string? root = null)
    {
        Root = Path.GetFullPath(root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanPin"));
    }

    public Appearance Load()
    {
        try
        {
            // A file containing just "null" deserializes to null and yields the defaults.
            var loaded = JsonSerializer.Deserialize<Appearance>(File.ReadAllText(ConfigPath))?.Validated() ?? new Appearance();
            // The trailing separator stops a sibling such as "wallpapers2\x.png" from matching the
            // prefix.
            var wallpapers = Path.GetFullPath(Path.Combine(Root, "wallpapers")) + Path.DirectorySeparatorChar;
            var safe = loaded.Wallpaper is { } path && Path.GetFullPath(path).StartsWith(wallpapers, StringComparison.OrdinalIgnoreCase) && File.Exists(path);
            return loaded with { Wallpaper = safe ? loaded.Wallpaper : null };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            return new Appearance();
        }
    }

    public void Save(Appearance value)
    {
        Directory.CreateDirectory(Root);
        // Writing a temporary file and then moving it over the config swaps the whole file in one
        // step, so it is never left half-written.
        var temp = ConfigPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value.Validated(), new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, ConfigPath, true);
    }

    public async Task<(string Path, PhotoData Photo)> ImportAsync(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".png" or ".jpg" or ".jpeg" or ".bmp"))
            throw new ArgumentException("请选择 PNG、JPG 或 BMP 图片");
        var info = new FileInfo(path);
        // The limit is 24 × 1024 × 1024 = 25,165,824 bytes.
        if (!info.Exists || info.Length > 24 * 1024 * 1024)
            throw new ArgumentException("图片不存在或超过 24 MB");
        // The picture is decoded before it is copied, so a file that fails to decode leaves
        // nothing in the wallpapers folder.
        var photo = await PhotoData.ReadAsync(path);
        var directory = Path.Combine(Root, "wallpapers");
        Directory.CreateDirectory(directory);
        // A fresh GUID in "N" form (32 hex digits) names the copy, and overwrite is false.
        var destination = Path.Combine(directory, Guid.NewGuid().ToString("N") + extension);
        await Task.Run(() => File.Copy(path, destination, false));
        return (destination, photo);
    }
}
