/*
 * Builds 2D polo mockup bitmaps with WPF imaging, either by joining uploaded front and back images
 * into one sheet or by rendering a mockup for a size, sleeve style, body color and view. Render
 * first tries packed photo templates, recolors them with RecolorGarment and frames them with a
 * footer label through ComposeWithLabel. When no template fits, it falls back to RenderVector,
 * which lays out centimetre-based panels and draws each with DrawPolo, DrawSleeve, DrawCollar and
 * DrawPlacket. Sizes come from the static SizeChart table, and ResolveSize and MatchSizeCode map
 * free-form codes onto it. The parse and label helpers convert between Indonesian text and the
 * enums, and every public rendering method returns a frozen bitmap.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Bravatix.Native.Services;

/// <summary>
/// Template gambar referensi polo (lengan panjang / depan+belakang) dengan recolor; picker hanya warna.
/// Fallback vektor jika aset referensi tidak tersedia.
/// </summary>
public static class GarmentMockup2D
{
    // ------------------------------------------------------------
    // Produksi langsung dari gambar upload:
    //   - sablon front/back dari gambar depan & belakang yang di-upload user
    // Hasil: 1 gambar siap pakai (front + back side-by-side dengan gap kosong).
    // ------------------------------------------------------------

    /// <summary>Gabung gambar depan & belakang jadi satu lembar (side-by-side).</summary>
    public static BitmapSource? LoadProductSheet(string? frontUrl, string? backUrl)
    {
        // The front image is required: with no front the result is null even when a back exists,
        // and a back that fails to load yields the front alone.
        var front = NativeImageLoader.LoadBitmap(frontUrl, 1000);
        if (front == null) return null;
        var back = NativeImageLoader.LoadBitmap(backUrl, 1000);
        return back == null ? front : JoinSideBySide(front, back);
    }

    /// <summary>
    /// Gabung 2 bitmap jadi 1 strip (kiri = depan/kanan = belakang) dengan gap kosong,
    /// menyamakan tinggi. Dipakai preview & detect agar tidak tercampur.
    /// </summary>
    public static BitmapSource JoinSideBySide(BitmapSource left, BitmapSource right, int gap = 28)
    {
        // Both images are scaled to the taller height while keeping their aspect ratio. For
        // example, 800x1000 and 600x500 give th=1000, lw=800, rw=1200 and tw=800+28+1200=2028.
        int th = Math.Max(left.PixelHeight, right.PixelHeight);
        int lw = (int)Math.Round(left.PixelWidth * (th / (double)left.PixelHeight));
        int rw = (int)Math.Round(right.PixelWidth * (th / (double)right.PixelHeight));
        int tw = lw + gap + rw;

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // The white fill is drawn first, so the gap and any transparent areas of either image
            // come out white.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, tw, th));
            dc.DrawImage(left, new Rect(0, 0, lw, th));
            dc.DrawImage(right, new Rect(lw + gap, 0, rw, th));
        }
        // Math.Max(1) keeps the target size positive. At 96 DPI one device-independent unit equals
        // one pixel, so the rectangles above map 1:1 onto output pixels.
        var rt = new RenderTargetBitmap(Math.Max(1, tw), Math.Max(1, th), 96, 96, PixelFormats.Pbgra32);
        rt.Render(dv);
        rt.Freeze();
        return rt;
    }

    /// <summary>
    /// A null code defaults to L, and spelling aliases are folded into chart codes, so " 2l "
    /// becomes "2L" and then "XXL". An unknown code such as "XS" falls back to the L entry.
    /// </summary>
    public static SizeSpec ResolveSize(string? code)
    {
        var key = (code ?? "L").Trim().ToUpperInvariant();
        if (key is "2XL" or "2L") key = "XXL";
        if (key is "XXXL" or "3L") key = "3XL";
        if (key is "4L" or "XXXXL") key = "4XL";
        if (key == "5L") key = "5XL";

        // The First call relies on the chart containing an "L" entry and throws
        // InvalidOperationException if it does not.
        return SizeChart.FirstOrDefault(s => s.Code.Equals(key, StringComparison.OrdinalIgnoreCase))
               ?? SizeChart.First(s => s.Code == "L");
    }

    /// <summary>
    /// Deteksi ukuran dari teks bebas (in_word / OCR / file order).
    /// Mencari token ukuran di mana saja (mis. "Order - Mock Up Kaos XL.png"
    /// -> token "XL"). Urutan pencarian dari panjang (XXL sebelum L).
    /// Return null jika tidak ada token ukuran dikenali.
    /// </summary>
    public static string? MatchSizeCode(string hay)
    {
        // Token ukuran kanonik + varian penulisan umum (angka/huruf X berulang/sufiks "L" lama).
        // Pola \b agar "2L" tidak salah mencocok di dalam kata lain, dan "L" tidak nyangkut di "XL".
        foreach (var s in SizeChart.OrderByDescending(s => s.Code.Length))
        {
            // Codes are tried longest first, and the sort is stable, so XXL, 3XL, 4XL and 5XL are
            // checked before XL, and XL before S, M and L; the first code with any matching key
            // wins. For example, "Order - Mock Up Kaos XL.png" matches \bXL\b between the space
            // and the dot, so "XL" is returned.
            foreach (var k in SizeKeys(s.Code))
            {
                // The match ignores case, so "xl" also matches. Because \b needs a non-word
                // neighbour, "L" does not match inside "XL". The hay argument must not be null,
                // since Regex.IsMatch throws on null input.
                if (System.Text.RegularExpressions.Regex.IsMatch(
                        hay, @"\b" + System.Text.RegularExpressions.Regex.Escape(k) + @"\b",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return s.Code;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the canonical code first, followed by its alternate spellings. Codes without aliases
    /// (S, M, L, XL) match only themselves.
    /// </summary>
    private static string[] SizeKeys(string code) => code switch
    {
        "XXL" => ["XXL", "2XL", "2L"],
        "3XL" => ["3XL", "XXXL", "3L"],
        "4XL" => ["4XL", "XXXXL", "4L"],
        "5XL" => ["5XL", "XXXXXL", "5L"],
        _ => [code],
    };

    /// <summary>
    /// The front panel width is half the chest circumference; for example, M (103 cm) gives 51.5
    /// cm.
    /// </summary>
    public static double FrontWidthCm(SizeSpec size) => size.ChestCm / 2;

    /// <summary>
    /// Sleeve reach is 28%, 48% or 72% of the front width for short, three-quarter and long
    /// sleeves, and the width adds 55% of each sleeve. For M with long sleeves: 51.5 + 37.08*2*0.55
    /// ≈ 92.29 cm wide and 70+8 = 78 cm high.
    /// </summary>
    public static (double Width, double Height) GarmentExtentCm(SizeSpec size, SleeveStyle sleeve)
    {
        var frontW = FrontWidthCm(size);
        var sleeveLen = SleeveReachCm(sleeve, frontW);
        var w = frontW + sleeveLen * 2 * 0.55;
        var h = size.LengthCm + 8;
        return (Math.Max(1, w), Math.Max(1, h));
    }

    /// <summary>
    /// Any value other than Short or ThreeQuarter gets the long-sleeve label.
    /// </summary>
    public static string SleeveLabel(SleeveStyle s) => s switch
    {
        SleeveStyle.Short => "Pendek",
        SleeveStyle.ThreeQuarter => "¾",
        _ => "Panjang",
    };

    /// <summary>
    /// The three-quarter markers are checked first; "pendek" anywhere or the exact word "short"
    /// gives Short. Everything else, including null or empty input, becomes Long.
    /// </summary>
    public static SleeveStyle ParseSleeve(string? label)
    {
        var t = (label ?? "").Trim().ToLowerInvariant();
        if (t.Contains('¾') || t.Contains("3/4") || t.Contains("tiga")) return SleeveStyle.ThreeQuarter;
        if (t.Contains("pendek") || t == "short") return SleeveStyle.Short;
        return SleeveStyle.Long;
    }

    /// <summary>
    /// A label naming only one side selects that side. Labels naming both sides, neither side, or
    /// null give FrontBack.
    /// </summary>
    public static ViewMode ParseView(string? label)
    {
        var t = (label ?? "").Trim().ToLowerInvariant();
        if (t.Contains("belakang") && !t.Contains("depan")) return ViewMode.BackOnly;
        if (t.Contains("depan") && !t.Contains("belakang")) return ViewMode.FrontOnly;
        return ViewMode.FrontBack;
    }

    /// <summary>
    /// Each label produced here parses back to the same mode through ParseView.
    /// </summary>
    public static string ViewLabel(ViewMode v) => v switch
    {
        ViewMode.FrontOnly => "Depan saja",
        ViewMode.BackOnly => "Belakang saja",
        _ => "Depan + Belakang",
    };

    /// <summary>
    /// Render mockup polo: template lengan panjang (recolor), template depan+belakang,
    /// atau fallback vektor jika template tidak tersedia.
    /// </summary>
    public static BitmapSource Render(SizeSpec size, SleeveStyle sleeve, Color bodyColor,
        ViewMode view = ViewMode.FrontBack, int pixelWidth = 1200)
    {
        // The width is clamped to 800..1800 pixels, so a request of 600 renders at 800.
        pixelWidth = Math.Clamp(pixelWidth, 800, 1800);

        // Lengan panjang / ¾ → foto flatlay lengan panjang (front).
        if (sleeve is SleeveStyle.Long or SleeveStyle.ThreeQuarter)
        {
            // Long and three-quarter sleeves use the long-sleeve photo, trying the jpg before the
            // png. The view argument is ignored on this path. If neither file loads, control falls
            // through to the next template.
            var longSrc = TryLoadTemplate("Assets/mockups/polo-long-front.jpg")
                          ?? TryLoadTemplate("Assets/mockups/polo-long-front.png");
            if (longSrc != null)
                return ComposeWithLabel(RecolorGarment(longSrc, bodyColor, baseIsDark: true), size, sleeve, pixelWidth, bgLight: true);
        }

        // Template depan+belakang + label.
        var tpl = TryLoadTemplate("Assets/mockups/polo-front-back.png");
        // The front+back template is used only for the FrontBack view. FrontOnly and BackOnly
        // requests that reach this point go to the vector renderer.
        if (tpl != null && view == ViewMode.FrontBack)
        {
            // Warna putih: pakai template langsung.
            var isFullColor = bodyColor.R > 230 && bodyColor.G > 230 && bodyColor.B > 230;
            // A color with every channel above 230 uses the template unchanged. Other colors are
            // recolored with baseIsDark false so that the white photo background is kept, and the
            // result is placed on the 207-gray backdrop.
            return ComposeWithLabel(isFullColor ? tpl : RecolorGarment(tpl, bodyColor, baseIsDark: false),
                                    size, sleeve, pixelWidth, bgLight: false);
        }

        // Fallback vektor (hanya jika aset referensi tidak tersedia).
        return RenderVector(size, sleeve, bodyColor, view, pixelWidth);
    }

    /// <summary>Muat aset referensi dari Assets pack, return null jika tidak ada.</summary>
    private static BitmapSource? TryLoadTemplate(string packRelativePath)
    {
        // Any exception while building or decoding the pack URI returns null, which lets Render
        // fall back. OnLoad decodes during EndInit, so decode errors surface inside this try
        // block.
        try
        {
            var uri = new Uri("pack://application:,,,/" + packRelativePath.Replace('\\', '/'), UriKind.Absolute);
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = uri;
            bi.CacheOption = BitmapCacheOption.OnLoad; // decode langsung, lepas file lock
            bi.EndInit();
            if (bi.CanFreeze) bi.Freeze();
            return bi;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Recolor garmen: jaga struktur bayangan (luminositas relatif terhadap median), ganti warna ke target.
    /// Piksel gelap netral dibiarkan; untuk aset non-dark-base, latar putih netral juga dibiarkan.
    /// </summary>
    public static BitmapSource RecolorGarment(BitmapSource src, Color target, bool baseIsDark)
    {
        // Jaga ke format 32-bit BGRA
        BitmapSource working = src;
        // The loops below index bytes as B, G, R, A at offsets 0..3 of each 4-byte pixel, so the
        // source must first be in Bgra32.
        if (src.Format != PixelFormats.Bgra32)
        {
            working = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            if (working.CanFreeze) working.Freeze();
        }

        int w = working.PixelWidth;
        int h = working.PixelHeight;
        int stride = w * 4;
        var pixels = new byte[stride * h];
        working.CopyPixels(pixels, stride, 0);

        // Estimasi median luminositas garment dari sample non-background (scan tiap 4 piksel).
        var samples = new List<double>(4096);
        // Samples every 4th pixel on every 4th row, using Rec. 601 luma weights. Nearly
        // transparent pixels (alpha below 20) are skipped, as are neutral near-white and
        // near-black pixels. The scan stops at about 8001 samples.
        for (int y = 0; y < h; y += 4)
        {
            int rowStart = y * stride;
            for (int x = 0; x < w; x += 4)
            {
                int i = rowStart + x * 4;
                byte b = pixels[i], g = pixels[i + 1], r = pixels[i + 2], a = pixels[i + 3];
                if (a < 20) continue;
                double lum = 0.299 * r + 0.587 * g + 0.114 * b;
                byte mx = Math.Max(r, Math.Max(g, b));
                byte mn = Math.Min(r, Math.Min(g, b));
                if (lum > 235 && (mx - mn) < 25) continue;
                if (lum < 35 && (mx - mn) < 20) continue;
                samples.Add(lum);
                // This break only leaves the current row; the check after the row stops the outer
                // loop as well.
                if (samples.Count > 8000) break;
            }
            if (samples.Count > 8000) break;
        }
        samples.Sort();
        // The median is the upper-middle sample. An empty sample set falls back to 55 for
        // dark-base art and 220 otherwise. The floor of 8 keeps the later lum/median division from
        // blowing up.
        double median = samples.Count > 0 ? samples[samples.Count / 2] : (baseIsDark ? 55 : 220);
        if (median < 8) median = 8;

        // Target mapping: putih → abu terang, hitam → abu gelap, lainnya → warna target × shading.
        double tarBw = (0.299 * target.R + 0.587 * target.G + 0.114 * target.B);
        // The white test is checked first, so a target with all channels above 230 is never
        // treated as black even though both flags are computed. Black means a luma below 40.
        bool tarIsWhite = target.R > 230 && target.G > 230 && target.B > 230;
        bool tarIsBlack = tarBw < 40;
        for (int y = 0; y < h; y++)
        {
            int rowStart = y * stride;
            for (int x = 0; x < w; x++)
            {
                int i = rowStart + x * 4;
                byte b = pixels[i], g = pixels[i + 1], r = pixels[i + 2], a = pixels[i + 3];
                // Pixels with alpha below 8 are left untouched, and the alpha byte is never
                // written for any pixel.
                if (a < 8) continue;

                double lum = 0.299 * r + 0.587 * g + 0.114 * b;
                byte mx = Math.Max(r, Math.Max(g, b));
                byte mn = Math.Min(r, Math.Min(g, b));
                int sat = mx - mn;

                // Background foto polos (putih terang, netral): biarkan apa adanya — jangan paksa
                // target abu/hitam. Shading garmen (abu-abu, bukan putih murni) tetap di-recolor.
                if (!baseIsDark && lum > 235 && sat < 30) continue;
                // Dark neutral pixels such as outlines and deep folds are kept for both asset
                // kinds. These thresholds are slightly looser than the sampling ones.
                if (lum < 42 && sat < 28) continue;

                // Shade is brightness relative to the garment median, clamped to 0.35..1.65 and
                // then raised to the power 0.92. For example, lum 110 with median 100 gives 1.1,
                // which becomes about 1.092.
                double shade = lum / median;
                shade = Math.Clamp(shade, 0.35, 1.65);
                shade = Math.Pow(shade, 0.92);

                byte nr, ng, nb;
                if (tarIsWhite)
                {
                    // White targets become light gray: 255*min(1, shade*0.92) clamped to 160..255,
                    // so shade 1 gives 235.
                    byte lv = (byte)Math.Clamp(Math.Round(255 * Math.Min(1.0, shade * 0.92)), 160, 255);
                    nr = ng = nb = lv;
                }
                else if (tarIsBlack)
                {
                    // Black targets become dark gray: 38*shade clamped to 12..70, so shade 1 gives
                    // 38.
                    byte lv = (byte)Math.Clamp(Math.Round(38 * shade), 12, 70);
                    nr = ng = nb = lv;
                }
                else
                {
                    // Other targets scale each channel by shade. For example, R 200 with shade
                    // 1.09 gives 218.
                    nr = (byte)Math.Clamp(Math.Round(target.R * shade), 0, 255);
                    ng = (byte)Math.Clamp(Math.Round(target.G * shade), 0, 255);
                    nb = (byte)Math.Clamp(Math.Round(target.B * shade), 0, 255);
                }

                // The output keeps 18% of the original channel so fabric texture survives. For
                // example, nr 218 with r 120 gives 200.36, which the cast truncates to 200.
                pixels[i] = (byte)Math.Clamp(nb * 0.82 + b * 0.18, 0, 255);
                pixels[i + 1] = (byte)Math.Clamp(ng * 0.82 + g * 0.18, 0, 255);
                pixels[i + 2] = (byte)Math.Clamp(nr * 0.82 + r * 0.18, 0, 255);
            }
        }

        // The result is a new frozen 96 DPI bitmap; src is never modified.
        var outBmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        outBmp.Freeze();
        return outBmp;
    }

    private static BitmapSource ComposeWithLabel(BitmapSource src, SizeSpec size, SleeveStyle sleeve, int targetW, bool bgLight)
    {
        // Height follows the aspect ratio, with at least 560 pixels and room for the 36-pixel
        // label strip. For example, width 1200 with ar 1.5 gives 800, which is raised to 836.
        double ar = (double)src.PixelWidth / Math.Max(1, src.PixelHeight);
        int tw = targetW;
        int th = Math.Max(560, (int)Math.Round(tw / ar));
        th = Math.Max(th, (int)(tw / ar) + 36);

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Background seamless: latar foto putih lembut atau abu netral (match front+back template).
            var bg = bgLight ? Brushes.White : new SolidColorBrush(Color.FromRgb(207, 207, 207));
            dc.DrawRectangle(bg, null, new System.Windows.Rect(0, 0, tw, th));

            // The image is fitted to the area above the label strip, shrunk if it would exceed the
            // width minus 16, centered horizontally, and kept at least 8 pixels from the top.
            double availH = th - 36;
            double drawH = availH;
            double drawW = drawH * ar;
            if (drawW > tw - 16) { drawW = tw - 16; drawH = drawW / ar; }
            double gx = (tw - drawW) / 2;
            double gy = Math.Max(8, (th - 36 - drawH) / 2);

            dc.DrawImage(src, new System.Windows.Rect(gx, gy, drawW, drawH));
            DrawFooterLabel(dc, size, sleeve, tw, th);
        }
        return Freeze(dv, tw, th);
    }

    private static void DrawFooterLabel(System.Windows.Media.DrawingContext dc,
        SizeSpec size, SleeveStyle sleeve, double tw, double th)
    {
        // Produces text like "M, LD 103 cm, P 70 cm, Panjang", with the cm values rounded to whole
        // numbers. It is drawn left-aligned at x=16, with its bottom 10 pixels above the image
        // edge.
        var ft = new System.Windows.Media.FormattedText(
            $"{size.Code}, LD {size.ChestCm:0} cm, P {size.LengthCm:0} cm, {SleeveLabel(sleeve)}",
            CultureInfo.GetCultureInfo("id-ID"),
            System.Windows.FlowDirection.LeftToRight,
            new Typeface(new System.Windows.Media.FontFamily("Segoe UI"),
                System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold,
                System.Windows.FontStretches.Normal),
            13,
            new SolidColorBrush(Color.FromRgb(85, 85, 85)),
            1.25);
        dc.DrawText(ft, new System.Windows.Point(16, th - ft.Height - 10));
    }

    /// <summary>
    /// Front + back polo vektor side-by-side (1 gambar) dengan GAP netral di antaranya +
    /// label ringkas di bawah ("M, LD 103 cm, P 70 cm, Panjang").
    /// </summary>
    public static BitmapSource RenderVector(
        SizeSpec size,
        SleeveStyle sleeve,
        Color bodyColor,
        ViewMode view,
        int pixelWidth = 1200)
    {
        // FrontBack draws two panels; FrontOnly or BackOnly draws one. The layout is computed in
        // centimetres before it is scaled to pixels.
        bool wantFront = view is ViewMode.FrontBack or ViewMode.FrontOnly;
        bool wantBack = view is ViewMode.FrontBack or ViewMode.BackOnly;
        int panelCount = wantFront && wantBack ? 2 : 1;

        double frontW = FrontWidthCm(size);
        double lengthCm = size.LengthCm;
        double sleeveLen = SleeveReachCm(sleeve, frontW);
        double bodyW = frontW + sleeveLen * 2 * 0.55;
        double bodyH = lengthCm + 6;

        // The gap is 35% of the front width and is used only between two panels. The extra 8 cm of
        // width and 10 cm of height leave a margin around the sheet.
        double gapCm = panelCount == 2 ? frontW * 0.35 : 0;
        double sheetW = bodyW * panelCount + gapCm + 8;
        double sheetH = bodyH + 10;
        double ratio = sheetW / sheetH;

        int w = Math.Clamp(pixelWidth, 800, 1800);
        // The height is at least 700 pixels. For M with long sleeves in FrontBack, sheetW ≈
        // 92.29*2+18.03+8 ≈ 210.6 and sheetH = 86, so a width of 1200 gives about 490, which is
        // raised to 700.
        int h = Math.Max(700, (int)Math.Round(w / ratio));

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Vertical gradient from darker gray at the top to lighter gray at the bottom.
            var bg = new LinearGradientBrush(
                Color.FromRgb(200, 200, 200),
                Color.FromRgb(232, 232, 232),
                90);
            dc.DrawRectangle(bg, null, new Rect(0, 0, w, h));

            double margin = w * 0.06;
            double top = h * 0.05;
            double contentW = w - margin * 2;
            double contentH = h - top * 2 - 28; // sisakan ruang label
            // Scale is pixels per centimetre, chosen so the whole sheet fits the content area; the
            // sheet is then centered inside that area.
            double scale = Math.Min(contentW / sheetW, contentH / sheetH);

            double startX = margin + (contentW - sheetW * scale) / 2;
            double startY = top + (contentH - bodyH * scale) / 2;

            int panelIndex = 0;
            if (wantFront)
            {
                // Each panel sits (bodyW + gapCm) centimetres, scaled, after the previous one. The
                // back panel is shifted only when a front panel was drawn before it.
                DrawPolo(dc, startX + panelIndex * (bodyW + gapCm) * scale, startY,
                    frontW * scale, lengthCm * scale, sleeveLen * scale, sleeve, bodyColor, front: true);
                panelIndex++;
            }
            if (wantBack)
            {
                DrawPolo(dc, startX + panelIndex * (bodyW + gapCm) * scale, startY,
                    frontW * scale, lengthCm * scale, sleeveLen * scale, sleeve, bodyColor, front: false);
            }

            DrawFooterLabel(dc, size, sleeve, w, h);
        }

        return Freeze(dv, w, h);
    }

    // ------------------------------------------------------------
    // Drawing
    // ------------------------------------------------------------
    private static double SleeveReachCm(SleeveStyle sleeve, double frontW) =>
        sleeve switch
        {
            SleeveStyle.Short => frontW * 0.28,
            SleeveStyle.ThreeQuarter => frontW * 0.48,
            _ => frontW * 0.72,
        };

    /// <summary>
    /// ox and oy are the panel's top-left corner in pixels, and bodyW is the scaled front width.
    /// Draw order matters because later shapes cover earlier ones: sleeves first, then the body
    /// over their inner ends, then shading, hem lines, collar, and finally the placket on the front
    /// only.
    /// </summary>
    private static void DrawPolo(DrawingContext dc,
        double ox, double oy, double bodyW, double bodyH,
        double sleeveLen, SleeveStyle sleeve, Color bodyColor, bool front)
    {
        // Pen widths scale with the body width but never drop below 1.4 and 0.9 pixels.
        var outline = new Pen(new SolidColorBrush(Color.FromRgb(26, 26, 26)), Math.Max(1.4, bodyW * 0.008))
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        var thin = new Pen(new SolidColorBrush(Color.FromRgb(51, 51, 51)), Math.Max(0.9, bodyW * 0.0045))
        {
            LineJoin = PenLineJoin.Round
        };
        var fill = new SolidColorBrush(bodyColor);
        var shade = new SolidColorBrush(Color.FromArgb(55, 128, 128, 128));
        var shadow = new SolidColorBrush(Color.FromArgb(70, 96, 96, 96));

        // centerX is the body's left edge, offset from ox by 15% of the sleeve length. All body
        // x-positions below are fractions of bodyL measured from it.
        double centerX = ox + sleeveLen * 0.15;
        double top = oy + bodyH * 0.06;
        double bodyL = bodyW;
        double bodyH2 = bodyH;

        double shoulderY = top + bodyH2 * 0.04;
        // Short sleeves end at 22% of the height with a cuff 7% of the width deep; other styles
        // use 20% and 5.5%.
        double cuffY = top + bodyH2 * (sleeve == SleeveStyle.Short ? 0.22 : 0.20);
        double cuffH = bodyL * (sleeve == SleeveStyle.Short ? 0.07 : 0.055);
        // dir -1 mirrors the left sleeve outward to the left; the right sleeve below uses dir 1.
        DrawSleeve(dc, fill, outline, shade,
            new Point(centerX + bodyL * 0.08, shoulderY),
            new Point(centerX + bodyL * 0.02, cuffY),
            dir: -1, len: sleeveLen, cuffH: cuffH, style: sleeve);
        DrawSleeve(dc, fill, outline, shade,
            new Point(centerX + bodyL * 0.92, shoulderY),
            new Point(centerX + bodyL * 0.98, cuffY),
            dir: 1, len: sleeveLen, cuffH: cuffH, style: sleeve);

        var body = new StreamGeometry();
        using (var ctx = body.Open())
        {
            // A closed outline: a shoulder curve bowing slightly above shoulderY, the right side
            // curving down to the hem, a straight hem, and the left side curving back up.
            ctx.BeginFigure(new Point(centerX + bodyL * 0.10, shoulderY), true, true);
            ctx.BezierTo(
                new Point(centerX + bodyL * 0.35, shoulderY - bodyH2 * 0.01),
                new Point(centerX + bodyL * 0.65, shoulderY - bodyH2 * 0.01),
                new Point(centerX + bodyL * 0.90, shoulderY),
                true, false);
            ctx.BezierTo(
                new Point(centerX + bodyL * 0.97, cuffY),
                new Point(centerX + bodyL * 0.98, top + bodyH2 * 0.55),
                new Point(centerX + bodyL * 0.94, top + bodyH2),
                true, false);
            ctx.LineTo(new Point(centerX + bodyL * 0.06, top + bodyH2), true, false);
            ctx.BezierTo(
                new Point(centerX + bodyL * 0.02, top + bodyH2 * 0.55),
                new Point(centerX + bodyL * 0.03, cuffY),
                new Point(centerX + bodyL * 0.10, shoulderY),
                true, false);
        }
        body.Freeze();
        dc.DrawGeometry(fill, outline, body);

        // Two strips fade toward the middle of the body to shade each side seam. The ellipses
        // below add armpit shadows.
        var shadowStrip = new LinearGradientBrush(
            Color.FromArgb(50, 112, 112, 112),
            Color.FromArgb(0, 112, 112, 112),
            new Point(0, 0.5), new Point(1, 0.5));
        dc.DrawRectangle(shadowStrip, null,
            new Rect(centerX + bodyL * 0.05, top + bodyH2 * 0.18, bodyL * 0.12, bodyH2 * 0.72));
        var shadowStrip2 = new LinearGradientBrush(
            Color.FromArgb(0, 112, 112, 112),
            Color.FromArgb(50, 112, 112, 112),
            new Point(0, 0.5), new Point(1, 0.5));
        dc.DrawRectangle(shadowStrip2, null,
            new Rect(centerX + bodyL * 0.83, top + bodyH2 * 0.18, bodyL * 0.12, bodyH2 * 0.72));
        dc.DrawEllipse(shadow, null, new Point(centerX + bodyL * 0.12, cuffY + bodyH2 * 0.02), bodyL * 0.06, bodyH2 * 0.04);
        dc.DrawEllipse(shadow, null, new Point(centerX + bodyL * 0.88, cuffY + bodyH2 * 0.02), bodyL * 0.06, bodyH2 * 0.04);

        // Two stitch lines are drawn at 3.5% and 1.8% of the height above the bottom edge.
        var hem = top + bodyH2 - bodyH2 * 0.035;
        var hem2 = top + bodyH2 - bodyH2 * 0.018;
        dc.DrawLine(thin, new Point(centerX + bodyL * 0.08, hem), new Point(centerX + bodyL * 0.92, hem));
        dc.DrawLine(thin, new Point(centerX + bodyL * 0.08, hem2), new Point(centerX + bodyL * 0.92, hem2));

        DrawCollar(dc, fill, outline, thin, shade, centerX, top, bodyL, bodyH2, shoulderY, front);
        if (front)
            DrawPlacket(dc, outline, thin, fill, centerX, top, bodyL, bodyH2, shoulderY);
    }

    private static void DrawSleeve(DrawingContext dc, Brush fill, Pen stroke, Brush shade,
        Point shoulder, Point armpit, int dir, double len, double cuffH, SleeveStyle style)
    {
        double extent = len;
        // The sleeve tip sits len outward, and 35% of the shoulder-to-armpit drop below the
        // shoulder. The lower corner sits 95% of len outward and 0.9 of the cuff depth below the
        // armpit.
        var topPoint = new Point(shoulder.X + dir * extent, shoulder.Y + Math.Abs(armpit.Y - shoulder.Y) * 0.35);
        var bottomPoint = new Point(armpit.X + dir * extent * 0.95, armpit.Y + cuffH * 0.9);

        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            ctx.BeginFigure(shoulder, true, true);
            ctx.BezierTo(
                new Point(shoulder.X + dir * extent * 0.45, shoulder.Y - cuffH * 0.15),
                new Point(topPoint.X - dir * extent * 0.1, topPoint.Y - cuffH * 0.05),
                topPoint,
                true, false);
            ctx.LineTo(bottomPoint, true, false);
            ctx.BezierTo(
                new Point(armpit.X + dir * extent * 0.4, armpit.Y + cuffH * 0.2),
                new Point(armpit.X + dir * extent * 0.15, armpit.Y),
                armpit,
                true, false);
        }
        geom.Freeze();
        dc.DrawGeometry(fill, stroke, geom);

        // The cuff band is a thin quad running inward from the sleeve end by 20% of hemDepth (8%
        // of the sleeve length). It is filled with the translucent shade brush and outlined.
        var shadeGeom = new StreamGeometry();
        var top = topPoint;
        var bottom = bottomPoint;
        var hemDepth = extent * 0.08;
        using (var ctx = shadeGeom.Open())
        {
            ctx.BeginFigure(new Point(top.X - dir * hemDepth * 0.2, top.Y), true, true);
            ctx.LineTo(top, true, false);
            ctx.LineTo(bottom, true, false);
            ctx.LineTo(new Point(bottom.X - dir * hemDepth * 0.2, bottom.Y), true, false);
        }
        shadeGeom.Freeze();
        dc.DrawGeometry(shade, stroke, shadeGeom);

        var hem = new Pen(new SolidColorBrush(Color.FromArgb(120, 64, 64, 64)), 0.7);
        var hemPos = extent * 0.10;
        for (int i = 1; i <= 4; i++)
        {
            var t = i / 5.0;
            var p = Lerp(top, new Point(top.X - dir * hemPos, top.Y), t);
            var q = Lerp(bottom, new Point(bottom.X - dir * hemPos, bottom.Y), t);
            dc.DrawLine(hem, p, q);
        }
    }

    private static void DrawCollar(DrawingContext dc, Brush fill, Pen stroke, Pen thin, Brush shade,
        double gx, double gy, double bw, double bh, double shoulderY, bool front)
    {
        // The neck opening is 26% of the body width, centered, and starts 5.5% of the height above
        // the shoulder line.
        double neckW = bw * 0.26;
        double neckX = gx + (bw - neckW) / 2;
        double neckY = shoulderY - bh * 0.055;
        double neckH = bh * 0.09;

        var neck = new StreamGeometry();
        using (var ctx = neck.Open())
        {
            ctx.BeginFigure(new Point(neckX, neckY + neckH * 0.55), true, true);
            ctx.BezierTo(new Point(neckX + neckW * 0.15, neckY), new Point(neckX + neckW * 0.85, neckY),
                new Point(neckX + neckW, neckY + neckH * 0.55), true, false);
            // The front closes with a V dipping to 1.15 times the neck height; the back closes
            // with a flat edge at the full neck height.
            if (front)
            {
                ctx.LineTo(new Point(neckX + neckW * 0.78, neckY + neckH * 1.15), true, false);
                ctx.LineTo(new Point(neckX + neckW * 0.5, neckY + neckH * 0.85), true, false);
                ctx.LineTo(new Point(neckX + neckW * 0.22, neckY + neckH * 1.15), true, false);
            }
            else
            {
                ctx.LineTo(new Point(neckX + neckW * 0.85, neckY + neckH), true, false);
                ctx.LineTo(new Point(neckX + neckW * 0.15, neckY + neckH), true, false);
            }
        }
        neck.Freeze();
        dc.DrawGeometry(fill, stroke, neck);
        // The shade brush is drawn again over the filled collar to darken it slightly.
        dc.DrawGeometry(shade, null, neck);

        var shadow = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0));
        dc.DrawEllipse(shadow, null, new Point(gx + bw / 2, neckY + neckH * 0.7), neckW * 0.22, neckH * 0.35);

        var ribPen = new Pen(new SolidColorBrush(Color.FromArgb(100, 80, 80, 80)), 0.7);
        for (int i = 1; i <= 5; i++)
        {
            var t = i / 6.0;
            var x = neckX + neckW * (0.12 + t * 0.76);
            // Five rib lines span 12%..88% of the neck width. On the front they lean outward
            // symmetrically, by (t-0.5)*8% of the neck width; on the back they are vertical.
            dc.DrawLine(ribPen, new Point(x, neckY + neckH * 0.25), new Point(x + (front ? (t - 0.5) * neckW * 0.08 : 0), neckY + neckH * 0.75));
        }
    }

    private static void DrawPlacket(DrawingContext dc,
        Pen stroke, Pen thin, Brush fill,
        double gx, double gy, double bw, double bh, double shoulderY)
    {
        // The placket is centered, 7% of the width wide, and runs from 5% to 22% of the height
        // below the shoulder.
        double cx = gx + bw / 2;
        double topY = shoulderY + bh * 0.05;
        double bottomY = shoulderY + bh * 0.22;
        double half = bw * 0.035;

        var rect = new System.Windows.Rect(cx - half, topY, half * 2, bottomY - topY);
        dc.DrawRectangle(fill, stroke, rect);

        dc.DrawLine(thin, new Point(cx, topY), new Point(cx, bottomY));

        var btn = new SolidColorBrush(Color.FromRgb(34, 34, 40));
        // Buttons sit at 20%, 48% and 76% of the placket height, with radius 45% of its
        // half-width.
        for (int i = 0; i < 3; i++)
        {
            var t = topY + (bottomY - topY) * (0.2 + i * 0.28);
            dc.DrawEllipse(btn, null, new Point(cx, t), half * 0.45, half * 0.45);
        }
    }

    /// <summary>
    /// Linear interpolation: t=0 returns a, t=1 returns b, and t=0.5 the midpoint.
    /// </summary>
    private static Point Lerp(Point a, Point b, double t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    private static BitmapSource Freeze(DrawingVisual dv, int w, int h)
    {
        // Rendering at 96 DPI makes the bitmap exactly w by h pixels, matching the DIP coordinates
        // used while drawing.
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        bmp.Freeze();
        return bmp;
    }

    // ------------------------------------------------------------
    // Tabel ukuran (cm)
    // ------------------------------------------------------------
    public static readonly SizeSpec[] SizeChart =
    [
        new("S", 99, 68),
        new("M", 103, 70),
        new("L", 107, 72),
        new("XL", 111, 74),
        new("XXL", 115, 76),
        new("3XL", 119, 78),
        new("4XL", 123, 80),
        new("5XL", 127, 82),
    ];

    /// <summary>
    /// ChestCm is the full chest circumference and LengthCm the body length. The chart steps 4 cm
    /// in chest and 2 cm in length between consecutive sizes.
    /// </summary>
    public sealed record SizeSpec(string Code, double ChestCm, double LengthCm);

    /// <summary>
    /// Short is the first member, so an unset SleeveStyle field or property reads as Short.
    /// </summary>
    public enum SleeveStyle { Short, ThreeQuarter, Long }

    public enum ViewMode { FrontBack, FrontOnly, BackOnly }

    /// <summary>
    /// Sleeve has no initializer and therefore starts as Short. View starts as FrontOnly, unlike
    /// the FrontBack default of Render.
    /// </summary>
    public sealed class DocumentSetup
    {
        public string SizeCode { get; set; } = "L";
        public ViewMode View { get; set; } = ViewMode.FrontOnly;
        public SleeveStyle Sleeve { get; set; }
        public string Unit { get; set; } = "cm";
        public string? FrontImageUrl { get; set; }
        public string? BackImageUrl { get; set; }
        public string BodyColorHex { get; set; } = "#FFFFFF";
        public string GarmentKind { get; set; } = "Polo";
    }
}
