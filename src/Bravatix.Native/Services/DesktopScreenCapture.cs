/*
 * Captures the primary monitor into a top-down BGRA byte array, shrunk proportionally when it is
 * wider than the requested width. All failures end in a false return value with empty outputs and
 * no exception.
 */
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingImageLockMode = System.Drawing.Imaging.ImageLockMode;
using DrawingInterpolationMode = System.Drawing.Drawing2D.InterpolationMode;
using DrawingPixelFormat = System.Drawing.Imaging.PixelFormat;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;
using FormsScreen = System.Windows.Forms.Screen;

namespace Bravatix.Native.Services;

/// <summary>Tangkapan layar monitor utama sebagai BGRA (untuk video packing layar-bawah).</summary>
internal static class DesktopScreenCapture
{
    /// <summary>
    /// Ambil layar utama, diperkecil (proporsional) sampai lebar &lt;= <paramref name="maxWidth"/>.
    /// Buffer BGRA baris atas-ke-bawah, stride = lebar * 4.
    /// </summary>
    public static bool TryCapturePrimaryBgra(int maxWidth, out byte[] bgra, out int width, out int height, out int stride)
    {
        bgra = Array.Empty<byte>();
        width = height = stride = 0;
        try
        {
            // With no primary screen the bounds are empty, and the capture fails.
            var bounds = FormsScreen.PrimaryScreen?.Bounds ?? DrawingRectangle.Empty;
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return false;
            }

            using var full = new DrawingBitmap(bounds.Width, bounds.Height, DrawingPixelFormat.Format32bppArgb);
            using (var g = DrawingGraphics.FromImage(full))
            {
                g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, new DrawingSize(bounds.Width, bounds.Height));
            }

            // Only shrinks, and only when maxWidth is positive. For example, a 2560×1440 screen
            // with maxWidth 1280 gets a scale of 0.5 and becomes 1280×720.
            var scale = maxWidth > 0 && bounds.Width > maxWidth ? maxWidth / (double)bounds.Width : 1.0;
            width = Math.Max(1, (int)Math.Round(bounds.Width * scale));
            height = Math.Max(1, (int)Math.Round(bounds.Height * scale));

            // The second bitmap is only created when shrinking. Otherwise the full capture is read
            // directly.
            using var scaled = scale < 1.0 ? new DrawingBitmap(width, height, DrawingPixelFormat.Format32bppArgb) : null;
            if (scaled is not null)
            {
                using var g = DrawingGraphics.FromImage(scaled);
                g.InterpolationMode = DrawingInterpolationMode.Bilinear;
                g.DrawImage(full, 0, 0, width, height);
            }

            var source = scaled ?? full;
            // GDI+ 32bppArgb pixels are stored in memory as B, G, R, A bytes, which gives the BGRA
            // layout.
            var data = source.LockBits(new DrawingRectangle(0, 0, width, height), DrawingImageLockMode.ReadOnly, DrawingPixelFormat.Format32bppArgb);
            try
            {
                stride = width * 4;
                bgra = new byte[stride * height];
                for (var y = 0; y < height; y++)
                {
                    // Copies row by row because the locked stride can include padding. The output
                    // keeps exactly width × 4 bytes per row.
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * stride, stride);
                }
            }
            finally
            {
                source.UnlockBits(data);
            }

            return true;
        }
        catch
        {
            bgra = Array.Empty<byte>();
            width = height = stride = 0;
            return false;
        }
    }
}
