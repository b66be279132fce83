/*
 * Renders a text value as a QR code for WPF, either as a frozen bitmap or as a centred Image
 * control. Create turns the layout size into a pixel size and passes it to CreateBitmapSource,
 * which encodes the value with ZXing and copies the raw pixels into a bitmap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.QrCode;

namespace Bravatix.Native.Views;

/// <summary>QR code nota (nomor invoice / payload QRIS) sebagai gambar WPF.</summary>
internal static class InvoiceBarcodeImage
{
    public static BitmapSource CreateBitmapSource(string value, int size)
    {
        // The size has a floor of 48, and the code is then encoded at double that size so Uniform
        // stretch scales it down. For example, 30 becomes 48, which requests a 96×96 code.
        size = Math.Max(48, size);
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new QrCodeEncodingOptions
            {
                Width = size * 2,
                Height = size * 2,
                Margin = 1,
            },
        };
        // Blank or null input is encoded as "-", so the writer never receives empty content.
        var pixelData = writer.Write(string.IsNullOrWhiteSpace(value) ? "-" : value.Trim());
        // The stride is width × 4 because Bgra32 uses four bytes per pixel.
        var bmp = BitmapSource.Create(
            pixelData.Width,
            pixelData.Height,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            pixelData.Pixels,
            pixelData.Width * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// The larger of width and height, rounded up, sets the size. For example, 120×100 gives 120,
    /// which is encoded at 240.
    /// </summary>
    public static Image Create(string value, double width, double height) => new()
    {
        Source = CreateBitmapSource(value, (int)Math.Ceiling(Math.Max(width, height))),
        Width = width,
        Height = height,
        Stretch = Stretch.Uniform,
        SnapsToDevicePixels = true,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 8, 0, 4),
    };
}
