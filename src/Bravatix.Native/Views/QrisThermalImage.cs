/*
 * Builds a fixed-size, centred WPF Image for a QRIS picture URL, or null when the bitmap can't be
 * loaded. ZXing reads the loaded bitmap's BGRA32 pixels. If it finds a non-blank QR payload,
 * InvoiceBarcodeImage renders a fresh code from that text; otherwise a scaled centre crop of the
 * photo is shown.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>Monitor: QR (payload EMVCo) dari kolom qris, atau crop tengah untuk gambar statis (mis. sstatic.png).</summary>
internal static class QrisThermalImage
{
    public static Image? Create(string imageUrl, int size = 140)
    {
        // Keeps the displayed size in range: 300 becomes 220 and 50 becomes 96.
        size = System.Math.Clamp(size, 96, 220);
        var source = NativeImageLoader.LoadBitmap(imageUrl, decodeWidth: 900);
        if (source is null) return null;

        BitmapSource render;
        var payload = TryDecodePayload(source);
        if (!string.IsNullOrWhiteSpace(payload))
            render = InvoiceBarcodeImage.CreateBitmapSource(payload, size);
        else
            render = CropCenterSquare(source, size);

        var image = new Image { Source = render, Width = size, Height = size, Stretch = Stretch.Uniform };
        image.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        image.Margin = new System.Windows.Thickness(0, 4, 0, 2);
        image.SnapsToDevicePixels = true;
        return image;
    }

    private static string? TryDecodePayload(BitmapSource source)
    {
        try
        {
            var (pixels, width, height) = ToBgra32(source);
            var reader = new ZXing.BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options = new ZXing.Common.DecodingOptions
                {
                    PossibleFormats = [ZXing.BarcodeFormat.QR_CODE],
                    TryHarder = true,
                    PureBarcode = false,
                },
            };
            var result = reader.Decode(pixels, width, height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);
            // Blank text counts as no payload, so Create falls back to cropping.
            return string.IsNullOrWhiteSpace(result?.Text) ? null : result.Text.Trim();
        }
        catch
        {
            // Any exception, including during pixel conversion, means no payload.
            return null;
        }
    }

    private static (byte[] Pixels, int Width, int Height) ToBgra32(BitmapSource source)
    {
        var converted = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        // Four bytes per BGRA32 pixel with no row padding, so the buffer length matches what
        // Decode expects for width and height.
        var stride = width * 4;
        var pixels = new byte[stride * height];
        converted.CopyPixels(pixels, stride, 0);
        return (pixels, width, height);
    }

    /// <summary>Foto kasir: ambil bujur sangkar tengah (biasanya barcode / area QR).</summary>
    private static BitmapSource CropCenterSquare(BitmapSource source, int outSize)
    {
        var w = source.PixelWidth;
        var h = source.PixelHeight;
        // Images under 8 pixels on either side are returned as is, unscaled.
        if (w < 8 || h < 8) return source;

        // For a 1000×800 photo, side is 336 and x is 332.
        var side = (int)(System.Math.Min(w, h) * 0.42);
        side = System.Math.Max(64, System.Math.Min(side, System.Math.Min(w, h)));
        var x = (w - side) / 2;
        // Bias ke area kode (biasanya lebih tinggi dari tengah foto)
        var y = (int)(h * 0.34);
        // In that example y is 272, and 272+336=608 fits within 800; when the crop would overrun
        // the bottom, it is centred vertically instead.
        if (y + side > h) y = System.Math.Max(0, (h - side) / 2);

        var cropped = new CroppedBitmap(source, new System.Windows.Int32Rect(x, y, side, side));
        // Scales the square to outSize, e.g. 140/336 ≈ 0.417.
        var scaled = new TransformedBitmap(cropped, new ScaleTransform((double)outSize / side, (double)outSize / side));
        scaled.Freeze();
        return scaled;
    }
}
