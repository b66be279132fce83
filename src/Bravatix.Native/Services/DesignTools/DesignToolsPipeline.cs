/*
 * Holds the option and result types for a set of design tools, and a static pipeline that runs two
 * of them without any UI. The cut contour path decodes an image and marks its opaque pixels in a
 * padded mask. It grows that mask with Dilate and traces it through VtracerVectorizer, then writes
 * an SVG and a PNG preview that share one timestamp. The job ticket path encodes a code into a QR
 * matrix with ZXing and draws it with text onto a fixed-size PNG. Both paths write through
 * OutputDir and return a DesignToolsResult describing what was produced.
 */
using System.IO;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;
using Bravatix.Native.Models;
using ZXing;
using ZXing.Common;

namespace Bravatix.Native.Services.DesignTools;

/// <summary>Mode warna raster halftone.</summary>
public enum RasterColorMode
{
    /// <summary>Empat plat C, M, Y, K.</summary>
    Cmyk,
    /// <summary>Satu plat hitam (grayscale).</summary>
    Mono,
}

/// <summary>Bentuk titik halftone.</summary>
public enum RasterDotShape
{
    Round,
    Ellipse,
    Line,
    Square,
}

/// <summary>Isi celah antar-titik: transparan atau putih.</summary>
public enum RasterGapFill
{
    Transparent,
    White,
}

/// <summary>Opsi satu klik.</summary>
public sealed class DesignToolsOptions
{
    public bool Enhance { get; set; }
    public bool Raster { get; set; }
    /// <summary>Warna halftone: CMYK atau grayscale (2D).</summary>
    public RasterColorMode RasterMode { get; set; }
    public RasterDotShape RasterDotShape { get; set; }
    public RasterGapFill RasterGapFill { get; set; }
    public float RasterAngleY { get; set; } = 0f;
    /// <summary>0–100, boost pekat untuk area hitam (grayscale).</summary>
    public int RasterBlackBoost { get; set; }
    /// <summary>Lebar target px (0 = pakai faktor skala).</summary>
    public int UpscaleTargetWidth { get; set; }
    /// <summary>Tinggi target px (0 = proporsional dari lebar).</summary>
    public int UpscaleTargetHeight { get; set; }
    /// <summary>Sisi terpanjang 2K/4K/8K (0 = matikan).</summary>
    public int UpscaleLongestEdge { get; set; }
    public UpscaleAiProfile UpscaleAiProfile { get; set; }
    public bool RunOcr { get; set; }
    public bool RunVectorize { get; set; }
    public VectorizeOptions Vectorize { get; set; }
    public int EnhanceContrast { get; set; } = 55;
    public int EnhanceVibrance { get; set; } = 50;
    public int EnhanceSharpness { get; set; } = 45;
    public int EnhanceBrightness { get; set; } = 50;
    public int RasterDensity { get; set; } = 72;
    public int RasterMaxRadius { get; set; } = 5;
    public float RasterAngleC { get; set; } = 15f;
    public float RasterAngleM { get; set; } = 75f;
    public float RasterAngleK { get; set; } = 45f;
    public bool RasterPlateC { get; set; } = true;
    public bool RasterPlateM { get; set; } = true;
    public bool RasterPlateY { get; set; } = true;
    public bool RasterPlateK { get; set; } = true;
    public int RasterContrast { get; set; } = 50;
    public int UpscaleFactor { get; set; } = 1;
    public bool UseAiUpscale { get; set; } = true;
}

/// <summary>
/// Only OutputPath is required; the cut contour fills SvgPath as well, while the job ticket leaves
/// ExtractedText and every optional path null.
/// </summary>
public sealed class DesignToolsResult
{
    public required string OutputPath { get; init; }
    public string? ExtractedText { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public string? SvgPath { get; init; }
    public string? PdfPath { get; init; }
    public string? EpsPath { get; init; }
    /// <summary>Label engine untuk UI.</summary>
    public string? EngineTag { get; init; }
}

/// <summary>Alat desain di modul "Alat Desain".</summary>
public enum DesignToolKind
{
    /// <summary>Pisau potong: kontur potong di sekeliling area tidak transparan.</summary>
    CutContour,
    /// <summary>Label garis: raster halftone garis (satu warna) siap sablon/DTF.</summary>
    LineLabel,
    /// <summary>Tiket job untuk HP: QR nomor SPK/invoice + keterangan.</summary>
    MobileJobTicket,
}

/// <summary>Langkah-langkah alat desain yang tidak butuh UI.</summary>
public static class DesignToolsPipeline
{
    /// <summary>Warna spot "CutContour" yang dikenali RIP plotter.</summary>
    public const string CutContourColor = "#FF00FF";

    private static string OutputDir(string? outputDirectory)
    {
        // With no directory given, output goes to a fixed subfolder of the temp path;
        // CreateDirectory also succeeds when the folder exists, so callers can write straight
        // away.
        var dir = outputDirectory ?? Path.Combine(Path.GetTempPath(), "bravatix-design-tools");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Kontur pisau potong: area alpha ≥ 50% diperlebar <paramref name="offsetPx"/> piksel,
    /// lalu batasnya jadi path SVG garis magenta + PNG pratinjau (gambar + garis potong).
    /// </summary>
    public static Task<DesignToolsResult> CreateCutContourAsync(
        string inputPath,
        int offsetPx,
        string? outputDirectory = null,
        CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            // Decode yields null for unreadable or unsupported files, which is turned into an
            // exception here.
            using var source = SKBitmap.Decode(inputPath)
                ?? throw new InvalidOperationException("Gagal membaca gambar.");
            // The canvas grows by the clamped offset on every side so the widened contour still
            // fits; a 1000×800 image with offset 20 becomes 1040×840, and any offset above 400 is
            // treated as 400.
            int pad = Math.Clamp(offsetPx, 0, 400);
            int w = source.Width + (pad * 2);
            int h = source.Height + (pad * 2);

            // Row-major mask over the padded canvas, with each source pixel shifted by pad in both
            // directions.
            var mask = new bool[w * h];
            var hasTransparency = false;
            for (int y = 0; y < source.Height; y++)
            {
                for (int x = 0; x < source.Width; x++)
                {
                    var a = source.GetPixel(x, y).Alpha;
                    // Alpha of 128 or more counts as solid; any lower pixel proves the image has
                    // transparency.
                    if (a >= 128) mask[((y + pad) * w) + x + pad] = true;
                    else hasTransparency = true;
                }
            }

            // A fully opaque image, or one with no pixels at all, is rejected here instead of
            // being traced.
            if (!hasTransparency)
            {
                throw new InvalidOperationException("Gambar tidak punya area transparan. Hapus latar dulu (PNG transparan).");
            }

            // Cancellation is checked once before the costly dilation; the same token is also
            // handed to the tracer.
            cancellationToken.ThrowIfCancellationRequested();
            var grown = pad > 0 ? Dilate(mask, w, h, pad) : mask;
            var labels = new int[w * h];
            // The label map uses 0 for the single palette entry, magenta, and -1 for background,
            // so only the grown area is traced.
            for (int i = 0; i < labels.Length; i++) labels[i] = grown[i] ? 0 : -1;
            var layers = VtracerVectorizer.TraceLayers(labels, w, h, new[] { SKColors.Magenta }, cancellationToken);

            var dir = OutputDir(outputDirectory);
            // One invariant-culture stamp with milliseconds names both the SVG and the PNG,
            // pairing them and keeping quick repeat runs apart.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);
            var svgPath = Path.Combine(dir, $"pisau-potong-{stamp}.svg");
            // The replacement turns the filled magenta shape into an unfilled stroke with id
            // CutContour; it only takes effect if BuildSvg emits exactly this attribute text,
            // otherwise the shapes stay filled.
            var svg = VtracerVectorizer.BuildSvg(layers, w, h, smooth: true, precision: 2)
                .Replace("fill=\"#FF00FF\" fill-rule=\"evenodd\"", $"fill=\"none\" stroke=\"{CutContourColor}\" stroke-width=\"1\" fill-rule=\"evenodd\" id=\"CutContour\"");
            File.WriteAllText(svgPath, svg);

            var pngPath = Path.Combine(dir, $"pisau-potong-{stamp}.png");
            // The source is drawn at (pad, pad) on white so it lines up with the contour
            // coordinates, which are in padded-canvas space.
            using (var preview = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul)))
            {
                using (var canvas = new SKCanvas(preview))
                {
                    canvas.Clear(SKColors.White);
                    canvas.DrawBitmap(source, pad, pad);
                    // Stroke width scales with canvas width but never drops below 2; a 1040 px
                    // wide canvas gives 2.6.
                    using var paint = new SKPaint { Color = SKColors.Magenta, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(2f, w / 400f) };
                    foreach (var layer in layers)
                    {
                        foreach (var loop in layer.Loops)
                        {
                            using var path = new SKPath();
                            path.MoveTo(loop[0].X, loop[0].Y);
                            for (int i = 1; i < loop.Count; i++) path.LineTo(loop[i].X, loop[i].Y);
                            path.Close();
                            canvas.DrawPath(path, paint);
                        }
                    }
                }

                using var image = SKImage.FromBitmap(preview);
                using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                using var fs = File.Create(pngPath);
                data.SaveTo(fs);
            }

            // Width and Height report the padded canvas, not the source image size.
            return new DesignToolsResult
            {
                OutputPath = pngPath,
                SvgPath = svgPath,
                Width = w,
                Height = h,
                EngineTag = "Pisau potong",
            };
        }, cancellationToken);

    /// <summary>Perlebar area <c>true</c> sejauh <paramref name="radius"/> piksel (lingkaran).</summary>
    public static bool[] Dilate(bool[] mask, int w, int h, int radius)
    {
        // Returns a new array and leaves the input mask unchanged; radius 0 gives a plain copy.
        var result = new bool[mask.Length];
        // Disc of offsets within the radius: radius 1 gives the 5-point cross, radius 2 gives 13
        // points.
        var offsets = new List<(int dx, int dy)>();
        for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
                if ((dx * dx) + (dy * dy) <= radius * radius)
                    offsets.Add((dx, dy));

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                if (!mask[(y * w) + x]) continue;
                // Border pixels count as edges, and the border tests run first, so the neighbour
                // reads never go out of range.
                bool edge = x == 0 || y == 0 || x == w - 1 || y == h - 1
                    || !mask[(y * w) + x - 1] || !mask[(y * w) + x + 1] || !mask[((y - 1) * w) + x] || !mask[((y + 1) * w) + x];
                // Interior pixels are copied as they are; only edge pixels stamp the disc, which
                // gives the same result as stamping every pixel with far less work.
                if (!edge)
                {
                    result[(y * w) + x] = true;
                    continue;
                }

                foreach (var (dx, dy) in offsets)
                {
                    int nx = x + dx, ny = y + dy;
                    if (nx >= 0 && ny >= 0 && nx < w && ny < h) result[(ny * w) + nx] = true;
                }
            }
        }

        return result;
    }

    /// <summary>Opsi "Label Garis": raster garis satu warna, celah putih.</summary>
    public static DesignToolsOptions LineLabelOptions(int density = 72, float angle = 45f) => new()
    {
        Raster = true,
        RasterMode = RasterColorMode.Mono,
        RasterDotShape = RasterDotShape.Line,
        RasterGapFill = RasterGapFill.White,
        RasterDensity = density,
        RasterMaxRadius = 0,
        RasterAngleK = angle,
        UseAiUpscale = false,
        Vectorize = new VectorizeOptions(),
    };

    /// <summary>Tiket job untuk HP (1080×1600 PNG): QR berisi kode SPK/invoice + judul dan keterangan.</summary>
    public static DesignToolsResult RenderMobileJobTicket(string code, string? title, string? note, string? outputDirectory = null)
    {
        // A null, empty or whitespace code throws before any drawing starts; the trimmed code is
        // used for the QR, the file name and the caption.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        const int width = 1080, height = 1600, qrSize = 820;
        // MARGIN 1 asks for a one-module quiet zone, and UTF-8 lets non-ASCII codes be encoded.
        var matrix = new ZXing.QrCode.QRCodeWriter().encode(
            code.Trim(), BarcodeFormat.QR_CODE, qrSize, qrSize,
            new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 1, [EncodeHintType.CHARACTER_SET] = "UTF-8" });

        var dir = OutputDir(outputDirectory);
        // Invalid file-name characters and spaces become '-', so "SPK 01/2" gives
        // "tiket-SPK-01-2.png". The same code always maps to the same path, and File.Create
        // overwrites the earlier ticket.
        var safe = string.Concat(code.Trim().Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == ' ' ? '-' : ch));
        var outPath = Path.Combine(dir, $"tiket-{safe}.png");
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = false };
            // The QR is centred horizontally using the matrix's actual width, and starts at 260 to
            // leave room for the title baseline at 170.
            float left = (width - matrix.Width) / 2f, top = 260;
            for (int y = 0; y < matrix.Height; y++)
                for (int x = 0; x < matrix.Width; x++)
                    if (matrix[x, y]) canvas.DrawRect(left + x, top + y, 1, 1, ink);

            using var titleFont = new SKFont(SKTypeface.Default, 64);
            using var codeFont = new SKFont(SKTypeface.Default, 72) { Embolden = true };
            using var noteFont = new SKFont(SKTypeface.Default, 44);
            using var text = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            using var muted = new SKPaint { Color = new SKColor(71, 85, 105), IsAntialias = true };
            canvas.DrawText(string.IsNullOrWhiteSpace(title) ? "Tiket Job" : title!.Trim(), width / 2f, 170, SKTextAlign.Center, titleFont, text);
            // Text is placed relative to the QR bottom: with a matrix height of 820 the QR ends at
            // 1080, the code baseline sits at 1190 and the note at 1270.
            canvas.DrawText(code.Trim(), width / 2f, top + matrix.Height + 110, SKTextAlign.Center, codeFont, text);
            if (!string.IsNullOrWhiteSpace(note))
                canvas.DrawText(note!.Trim(), width / 2f, top + matrix.Height + 190, SKTextAlign.Center, noteFont, muted);
            // The footer is anchored 80 px above the bottom edge, whatever the QR size.
            canvas.DrawText("Pindai QR untuk membuka job", width / 2f, height - 80, SKTextAlign.Center, noteFont, muted);
        }

        using (var image = SKImage.FromBitmap(bitmap))
        using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
        using (var fs = File.Create(outPath))
        {
            data.SaveTo(fs);
        }

        return new DesignToolsResult { OutputPath = outPath, Width = width, Height = height, EngineTag = "Tiket job" };
    }
}
