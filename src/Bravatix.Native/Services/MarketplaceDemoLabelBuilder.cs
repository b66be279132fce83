/*
 * Renders a demo shipping label styled after a marketplace courier slip and saves it as a PNG plus
 * a one-page PDF. CreatePdf fixes the output names, then RenderLabelPng draws everything top-down
 * onto a 794×1123 WPF visual with a running y cursor, using DrawText, DrawTag and MakeText for
 * text and the ZXing helpers for the Code 128 and QR images. WrapPngAsPdf then reads that PNG back
 * and stretches it over a 100×150 mm page, so the PNG must be written first.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.Rendering;

namespace Bravatix.Native.Services;

/// <summary>
/// Label demo bergaya Shopee / TikTok Shop (100×150mm) untuk paket berlabel [DEMO].
/// </summary>
internal static class MarketplaceDemoLabelBuilder
{
    private static readonly CultureInfo Id = CultureInfo.GetCultureInfo("id-ID");

    /// <summary>
    /// One product row; the three optional fields are joined into a grey detail line under the
    /// name, and Qty feeds both the row and the label's total.
    /// </summary>
    public sealed record Line(string Name, string? SkuInduk = null, string? Variasi = null, string? Sku = null, int Qty = 1);

    public sealed record CreatedLabel(string PdfPath, string PngPath);

    public static CreatedLabel CreatePdf(
        Models.MarketplaceOrderItem order,
        IReadOnlyList<Line> products,
        string outputDir,
        double pixelsPerDip = 1.0)
    {
        Directory.CreateDirectory(outputDir);
        // The absolute value keeps a minus sign out of the file name, so an id of -42 gives
        // "demo-label-42"; the same id always maps to the same pair of names.
        var baseName = $"demo-label-{Math.Abs(order.Id)}";
        var pngPath = Path.Combine(outputDir, $"{baseName}.png");
        var pdfPath = Path.Combine(outputDir, $"{baseName}.pdf");

        RenderLabelPng(order, products, pngPath, pixelsPerDip);
        WrapPngAsPdf(pngPath, pdfPath);
        return new CreatedLabel(pdfPath, pngPath);
    }

    private static void WrapPngAsPdf(string pngPath, string pdfPath)
    {
        using var doc = new PdfDocument();
        doc.Info.Title = "Label / Resi DEMO";
        var page = doc.AddPage();
        page.Width = XUnit.FromMillimeter(100);
        page.Height = XUnit.FromMillimeter(150);
        using var gfx = XGraphics.FromPdfPage(page);
        using var image = XImage.FromFile(pngPath);
        // The bitmap is scaled to fill the page exactly, so its pixel size sets only the
        // sharpness, not the page size.
        gfx.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
        doc.Save(pdfPath);
    }

    private static void RenderLabelPng(
        Models.MarketplaceOrderItem order,
        IReadOnlyList<Line> products,
        string pngPath,
        double pixelsPerDip)
    {
        var black = Brushes.Black;
        var gray = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        var grayLine = new SolidColorBrush(Color.FromRgb(226, 232, 240));
        var shopeeBar = new SolidColorBrush(Color.FromArgb(0x28, 0x94, 0xA3, 0xB8));
        var orange = new SolidColorBrush(Color.FromRgb(238, 77, 45));
        var penBlack = new Pen(black, 1.2);
        var penBold = new Pen(black, 2.0);

        // Only "shopee" (any casing) gets the orange Shopee header and its route tag; every other
        // source is drawn as TikTok Shop.
        var isShopee = string.Equals(order.Source, "shopee", StringComparison.OrdinalIgnoreCase);
        var resi = string.IsNullOrWhiteSpace(order.TrackingNumber) ? "DEMO-RESI" : order.TrackingNumber.Trim();
        var orderSn = string.IsNullOrWhiteSpace(order.ExternalOrderId) ? "DEMOORDER" : order.ExternalOrderId.Trim();
        // A "[DEMO] " prefix is removed from the buyer name, matched case-insensitively, so
        // "[demo] Sari" prints as "Sari".
        var receiver = string.IsNullOrWhiteSpace(order.BuyerName) ? "Pembeli Demo" : order.BuyerName.Replace("[DEMO] ", "", StringComparison.OrdinalIgnoreCase).Trim();
        var phone = MaskPhone(order.BuyerPhone);
        var now = DateTime.Now;
        // The total counts every product, although the table further down lists at most six.
        var totalQty = products.Sum(p => p.Qty);
        // The weight is 200 g per unit with a floor of 200 g: 3 units give 600, and 0 units still
        // give 200.
        var weightG = Math.Max(200, totalQty * 200);
        // A zero or negative order total falls back to the fixed demo amount of 146,700.
        var cod = order.Total > 0 ? order.Total : 146_700m;

        // Mock shipping-style content per channel
        var serviceHeadline = resi.StartsWith("SPX", StringComparison.OrdinalIgnoreCase) ? "SPX Express" : "J&T Express";
        // The courier name and type follow the tracking number's prefix: "SPX123" gives "SPX
        // Express"/"STD", and anything else gives "J&T Express"/"REG".
        var typeTag = resi.StartsWith("SPX", StringComparison.OrdinalIgnoreCase) ? "STD" : "REG";
        var routeTag = isShopee ? "S-18'" : "TK-07";
        var orideRoute = "Lintas Handil Kanderang Ds-17";

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // The white fill matters because the bitmap is Pbgra32 and would otherwise stay
            // transparent.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, 794, 1123));
            dc.DrawRectangle(null, penBold, new Rect(10, 10, 774, 1103));

            double y = 18;

            // Header: Shopee | STD | J&T REG | No:001
            DrawText(dc, isShopee ? "Shopee" : "TikTok Shop", 18, y, 18, true, isShopee ? orange : black, pixelsPerDip);
            DrawText(dc, typeTag, 397, y, 22, true, black, pixelsPerDip, TextAlignment.Center);
            DrawText(dc, serviceHeadline, 776, y, 14, true, black, pixelsPerDip, TextAlignment.Right);
            y += 22;
            DrawText(dc, "No:001", 776, y, 12, false, gray, pixelsPerDip, TextAlignment.Right);
            y += 20;

            dc.DrawLine(penBlack, new Point(18, y), new Point(776, y));
            y += 10;

            // S-18' + route box
            var boxH = 48;
            var leftW = 120;
            dc.DrawRectangle(null, penBold, new Rect(18, y, leftW, boxH));
            DrawText(dc, routeTag, 18 + leftW / 2.0, y + 10, 22, true, black, pixelsPerDip, TextAlignment.Center);
            dc.DrawRectangle(null, penBold, new Rect(18 + leftW + 8, y, 758 - leftW - 8, boxH));
            DrawText(dc, orideRoute, 18 + leftW + 16, y + 14, 14, true, black, pixelsPerDip, TextAlignment.Left);
            y += boxH + 12;

            // Barcode resi
            var barcodeW = 738;
            // If ZXing cannot encode the tracking number, the result is null and the label is
            // drawn without bars; the text below still shows it.
            var barWriter = CreateCode128(resi, barcodeW, 90);
            if (barWriter != null)
                dc.DrawImage(barWriter, new Rect(28, y, barcodeW, 90));
            y += 96;

            // Resi between barcode and COD (reference layout)
            DrawText(dc, resi, 397, y, 18, true, black, pixelsPerDip, TextAlignment.Center);
            y += 28;
            // codY keeps the recipient line's top, so the masked phone number can be right-aligned
            // on that same row after y has moved on.
            var codY = y;
            // The large, faint "COD" watermark is centred horizontally and placed lower than the
            // recipient text, so that text is drawn over it.
            DrawText(dc, "COD", 397, y + 36, 72, true, shopeeBar, pixelsPerDip, TextAlignment.Center);

            // Recipient
            DrawText(dc, $"Penerima: {receiver}", 18, y, 13, true, black, pixelsPerDip);
            y += 18;
            var addrText = MakeText("Jl. Demo Packing No. 1, Palangka Raya, KALIMANTAN TENGAH, ID, 73111", 11, false, black, pixelsPerDip, 668);
            dc.DrawText(addrText, new Point(18, y));
            DrawText(dc, phone, 776, codY, 12, false, black, pixelsPerDip, TextAlignment.Right);
            // The address wraps at 668 px, so y advances by its measured height rather than by a
            // fixed step.
            y += addrText.Height + 8;

            DrawText(dc, "Pengirim: Bravatix Palangkaraya", 18, y, 12, false, black, pixelsPerDip);
            y += 22;

            // Tags + RTS/DNT
            DrawTag(dc, "KAB. KAPUAS", 18, y, pixelsPerDip);
            DrawTag(dc, "KAPUAS BARAT", 136, y, pixelsPerDip);
            DrawTag(dc, "Mandomai", 268, y, pixelsPerDip);
            // The box starts 2 px above the tags and is 56 px tall, so it spans its three stacked
            // lines while the tags take only 22 px.
            var rtsBox = new Rect(724, y - 2, 52, 56);
            dc.DrawRectangle(null, penBlack, rtsBox);
            DrawText(dc, "RTS", 750, y + 2, 9, true, black, pixelsPerDip, TextAlignment.Center);
            DrawText(dc, "DNT", 750, y + 16, 9, true, black, pixelsPerDip, TextAlignment.Center);
            DrawText(dc, "AMHUB", 750, y + 30, 8, true, black, pixelsPerDip, TextAlignment.Center);
            y += 62;

            dc.DrawLine(penBlack, new Point(18, y), new Point(776, y));
            y += 10;

            // Footer section left + panel kanan
            var footerTop = y;
            DrawText(dc, "Bravatix Palangkaraya", 18, footerTop, 13, true, black, pixelsPerDip);
            var leftY = footerTop + 18;
            DrawText(dc, $"Dibuat: {now:yyyy-MM-dd HH:mm}   Kirim sebelum: {now.AddDays(1):yyyy-MM-dd} 23:59", 18, leftY, 11, false, gray, pixelsPerDip);
            leftY += 16;
            DrawText(dc, $"COD: Rp {cod:N0}    Berat: {weightG:0.00}g    Drop Off", 18, leftY, 12, true, black, pixelsPerDip);
            leftY += 16;
            DrawText(dc, "COD Cek Dulu: Iya", 18, leftY, 11, false, black, pixelsPerDip);
            leftY += 20;

            // Order SN barcode bawah kiri
            var snY = leftY;
            var snBarcode = CreateCode128(orderSn, 280, 56);
            if (snBarcode != null)
                dc.DrawImage(snBarcode, new Rect(18, snY, 280, 56));
            DrawText(dc, orderSn, 158, snY + 58, 11, true, black, pixelsPerDip, TextAlignment.Center);

            // Kotak Kirim / Retur / Total Produk
            var bx = 318.0;
            var boxPanel = new Rect(bx, snY, 160, 72);
            dc.DrawRectangle(null, penBlack, boxPanel);
            DrawText(dc, "Kirim", bx + 8, snY + 6, 11, false, black, pixelsPerDip);
            DrawText(dc, "1 | 2", bx + 100, snY + 6, 11, true, black, pixelsPerDip);
            DrawText(dc, "Retur", bx + 8, snY + 26, 11, false, black, pixelsPerDip);
            DrawText(dc, "1 | 2", bx + 100, snY + 26, 11, true, black, pixelsPerDip);
            DrawText(dc, "Total Produk", bx + 8, snY + 46, 11, false, black, pixelsPerDip);
            DrawText(dc, totalQty.ToString(Id), bx + 100, snY + 46, 11, true, black, pixelsPerDip);

            var qr = CreateQr(resi, 88);
            if (qr != null)
                dc.DrawImage(qr, new Rect(688, snY, 88, 88));

            // The 96 px step clears the tallest item on this row, the 88 px QR code, plus a small
            // gap.
            y = snY + 96;
            dc.DrawLine(penBlack, new Point(18, y), new Point(776, y));
            y += 8;

            DrawText(dc, "#", 18, y, 11, true, black, pixelsPerDip);
            DrawText(dc, "Nama Produk", 46, y, 11, true, black, pixelsPerDip);
            DrawText(dc, "Qty", 776, y, 11, true, black, pixelsPerDip, TextAlignment.Right);
            y += 16;
            dc.DrawLine(new Pen(grayLine, 1), new Point(18, y), new Point(776, y));
            y += 6;

            int no = 1;
            // Rows advance by the measured heights of the name and detail text, so long names wrap
            // and push later rows down.
            foreach (var line in products.Take(6))
            {
                DrawText(dc, no.ToString(Id), 18, y, 11, false, black, pixelsPerDip);
                var nameFt = MakeText(line.Name, 11, true, black, pixelsPerDip, 678);
                dc.DrawText(nameFt, new Point(46, y));
                DrawText(dc, line.Qty.ToString(Id), 776, y, 11, true, black, pixelsPerDip, TextAlignment.Right);
                y += nameFt.Height + 2;

                // Blank fields are left out, so SkuInduk "A1" and Sku "A1-R" give "SKU Induk: A1,
                // SKU: A1-R"; if all three are blank, only a 6 px gap is added.
                var meta = string.Join(", ", new[]
                {
                    string.IsNullOrWhiteSpace(line.SkuInduk) ? null : $"SKU Induk: {line.SkuInduk}",
                    string.IsNullOrWhiteSpace(line.Variasi) ? null : $"Variasi: {line.Variasi}",
                    string.IsNullOrWhiteSpace(line.Sku) ? null : $"SKU: {line.Sku}",
                }.Where(s => s != null));
                if (!string.IsNullOrEmpty(meta))
                {
                    var metaFt = MakeText(meta, 10, false, gray, pixelsPerDip, 718);
                    dc.DrawText(metaFt, new Point(46, y));
                    y += metaFt.Height + 6;
                }
                else
                {
                    y += 6;
                }

                no++;
            }

            // The footer line is drawn at a fixed y, not at the cursor, so it stays at the bottom
            // however many rows were drawn.
            DrawText(dc, "DEMO LABEL — scan barcode resi di atas dengan scanner", 397, 1095, 10, false, gray, pixelsPerDip, TextAlignment.Center);
        }

        const int pxW = 794, pxH = 1123; // 100×150mm @ ~96dpi
        // At 96 DPI one device-independent unit is one pixel, so the drawing coordinates above map
        // directly to PNG pixels.
        var rtb = new RenderTargetBitmap(pxW, pxH, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var fs = File.Create(pngPath);
        enc.Save(fs);
    }

    /// <summary>
    /// The frame's width follows the measured text plus 8 px padding on each side, so a caller
    /// placing tags in a row must leave room for the longest one.
    /// </summary>
    private static void DrawTag(System.Windows.Media.DrawingContext dc, string text, double x, double y, double ppd)
    {
        var ft = MakeText(text, 11, true, Brushes.Black, ppd);
        var border = new Rect(x, y, ft.Width + 16, 22);
        dc.DrawRectangle(null, new Pen(Brushes.Black, 1), border);
        dc.DrawText(ft, new Point(x + 8, y + 3));
    }

    private static void DrawText(
        System.Windows.Media.DrawingContext dc,
        string text,
        double x,
        double y,
        double size,
        bool bold,
        Brush brush,
        double ppd,
        TextAlignment align = TextAlignment.Left)
    {
        // The given x is the left edge, the centre or the right edge of the text, depending on
        // align; the offset below subtracts the measured width as needed.
        var ft = MakeText(text, size, bold, brush, ppd);
        ft.TextAlignment = align;
        if (align == TextAlignment.Center)
            ft.MaxTextWidth = 0;
        else if (align == TextAlignment.Right)
            ft.MaxTextWidth = 0;

        if (align == TextAlignment.Center)
            dc.DrawText(ft, new Point(x - ft.Width / 2, y));
        else if (align == TextAlignment.Right)
            dc.DrawText(ft, new Point(x - ft.Width, y));
        else
            dc.DrawText(ft, new Point(x, y));
    }

    private static FormattedText MakeText(string text, double size, bool bold, Brush brush, double ppd, double maxWidth = 0)
    {
        // Bold is drawn as SemiBold, and the id-ID culture is used for every piece of text on the
        // label.
        var ft = new FormattedText(
            textToFormat: text,
            culture: Id,
            flowDirection: System.Windows.FlowDirection.LeftToRight,
            typeface: new Typeface(
                new System.Windows.Media.FontFamily("Segoe UI"),
                System.Windows.FontStyles.Normal,
                bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                System.Windows.FontStretches.Normal),
            emSize: size,
            foreground: brush,
            pixelsPerDip: ppd);
        // A width of 0 or less leaves wrapping off, so the text is laid out on a single line.
        if (maxWidth > 0)
            ft.MaxTextWidth = maxWidth;
        return ft;
    }

    /// <summary>
    /// Width and height are raised to at least 120×40 before encoding; any encoding error returns
    /// null, and callers then skip the image.
    /// </summary>
    private static BitmapSource? CreateCode128(string value, int width, int height)
    {
        try
        {
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions
                {
                    Width = Math.Max(120, width),
                    Height = Math.Max(40, height),
                    Margin = 2,
                    PureBarcode = true,
                }
            };
            var pixelData = writer.Write(value);
            // ZXing pixel data has four bytes per pixel, so the stride is the width × 4.
            return BitmapSource.Create(
                pixelData.Width,
                pixelData.Height,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                pixelData.Pixels,
                pixelData.Width * 4);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Size is used for both sides; like the barcode helper, it returns null instead of throwing.
    /// </summary>
    private static BitmapSource? CreateQr(string value, int size)
    {
        try
        {
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions
                {
                    Width = size,
                    Height = size,
                    Margin = 1,
                }
            };
            var pixelData = writer.Write(value);
            return BitmapSource.Create(
                pixelData.Width,
                pixelData.Height,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                pixelData.Pixels,
                pixelData.Width * 4);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only the last two digits are kept: "0812-3456-7890" gives "******90", while input with fewer
    /// than four digits, including null, gives "******00".
    /// </summary>
    private static string MaskPhone(string? phone)
    {
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length < 4)
            return "******00";
        return "******" + digits[^2..];
    }
}
