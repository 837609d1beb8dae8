/*
 * Decodes a picture into premultiplied BGRA bytes, shrunk so its longer side is at most 1600
 * pixels and turned upright by its EXIF orientation. The blur copies those bytes and runs three
 * rounds of horizontal and vertical box filters, which gives an approximately Gaussian blur.
 * ToBitmapAsync does this work off the calling thread, then writes the result into a
 * WriteableBitmap.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;

namespace LanPin.Desktop;

public sealed record PhotoData(int Width, int Height, byte[] Pixels)
{
    public static async Task<PhotoData> ReadAsync(string path)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
        using var stream = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // The product is computed as ulong so large widths and heights cannot overflow; anything
        // above 120 million pixels is rejected.
        if ((ulong)decoder.PixelWidth * decoder.PixelHeight > 120_000_000)
            throw new ArgumentException("图片分辨率过大，请缩小后再试");
        // For example, 4000×3000 gives 0.4 and so 1600×1200. Smaller pictures keep a scale of 1
        // and are never enlarged.
        var scale = Math.Min(1, 1600.0 / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale)),
            ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale))
        };
        var data = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
        // The size uses the oriented dimensions because the returned pixels are already rotated. A
        // 4000×3000 photo tagged as rotated 90° gives 1200×1600.
        return new PhotoData(
            (int)Math.Max(1, Math.Round(decoder.OrientedPixelWidth * scale)),
            (int)Math.Max(1, Math.Round(decoder.OrientedPixelHeight * scale)),
            data.DetachPixelData());
    }

    public async Task<WriteableBitmap> ToBitmapAsync(double blur)
    {
        // The blur runs on the thread pool, while the bitmap is created back on the calling
        // thread.
        var pixels = await Task.Run(() => Blur(blur));
        var bitmap = new WriteableBitmap(Width, Height);
        using (var buffer = bitmap.PixelBuffer.AsStream())
        {
            await buffer.WriteAsync(pixels);
        }
        // Invalidate makes the bitmap redraw with the new pixels.
        bitmap.Invalidate();
        return bitmap;
    }

    internal byte[] Blur(double amount)
    {
        // The source array is cloned so Pixels stays unchanged and every blur starts from the
        // original image.
        var current = (byte[])Pixels.Clone();
        // The radius grows with image size. Amount 7 at 1600 pixels gives 7×1600/1600/1.6 = 4.375,
        // rounded to 4; at 800 pixels it gives 2.
        var radius = (int)Math.Round(amount * Math.Max(Width, Height) / 1600 / 1.6);
        if (radius < 1) return current;
        var scratch = new byte[current.Length];
        for (var pass = 0; pass < 3; pass++)
        {
            Box(current, scratch, Width, Height, radius, true);
            Box(scratch, current, Width, Height, radius, false);
        }
        return current;
    }

    private static void Box(byte[] input, byte[] output, int width, int height, int radius, bool horizontal)
    {
        // In a horizontal pass each line is a row and neighbours are 4 bytes apart. In a vertical
        // pass each line is a column and neighbours are one row (width×4 bytes) apart.
        var along = horizontal ? height : width;
        var across = horizontal ? width : height;
        var pixelStep = horizontal ? 4 : width * 4;
        var span = radius * 2 + 1;
        for (var line = 0; line < along; line++)
        {
            var lineOffset = horizontal ? line * width * 4 : line * 4;
            for (var channel = 0; channel < 4; channel++)
            {
                var sum = 0;
                // The first window sums 2r+1 samples; indices beyond the edge clamp to the edge
                // pixel, so border pixels repeat.
                for (var i = -radius; i <= radius; i++) sum += input[lineOffset + Math.Clamp(i, 0, across - 1) * pixelStep + channel];
                for (var i = 0; i < across; i++)
                {
                    // The window slides one pixel at a time: write the truncated average, drop the
                    // oldest sample, and add the next one, with both indices clamped to the line.
                    output[lineOffset + i * pixelStep + channel] = (byte)(sum / span);
                    sum -= input[lineOffset + Math.Max(0, i - radius) * pixelStep + channel];
                    sum += input[lineOffset + Math.Min(across - 1, i + radius + 1) * pixelStep + channel];
                }
            }
        }
    }
}
