/*
 * Runs one image through an optional pipeline and writes the result to a PNG: vectorizing (which
 * returns early), Windows OCR, colour and sharpness enhancement, upscaling, and halftone
 * screening. ProcessAsync works on an Rgba8888 unpremultiplied working copy of the decoded source.
 * Each stage replaces that copy's pixel array in place, except upscaling, which swaps in a new
 * bitmap that the finally block disposes. The halftone stage screens each CMYK plate, or one grey
 * plate, on its own rotated grid. It accumulates dot coverage per pixel in float arrays and
 * composites those arrays back to RGBA. Progress goes through Report as rising percentages, and a
 * null reporter is accepted.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using SkiaSharp;
using Windows.Globalization;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Bravatix.Native.Services.DesignTools;

/// <summary>Enhance warna/tajam, OCR, scale up, raster halftone, dan vektorisasi.</summary>
public static class DesignImageProcessor
{
    /// <summary>
    /// Convenience overload that only passes a null progress reporter on to the full overload.
    /// </summary>
    public static Task<DesignToolsResult> ProcessAsync(
        string inputPath,
        DesignToolsOptions options,
        string? outputDirectory = null,
        CancellationToken cancellationToken = default)
        => ProcessAsync(inputPath, options, progress: null, outputDirectory, cancellationToken);

    /// <summary>
    /// Order matters: vectorizing short-circuits everything else, OCR reads the original file, then
    /// decode, enhance, upscale and halftone run in that order before the PNG save.
    /// </summary>
    public static async Task<DesignToolsResult> ProcessAsync(
        string inputPath,
        DesignToolsOptions options,
        IProgress<BgProgress>? progress,
        string? outputDirectory = null,
        CancellationToken cancellationToken = default)
    {
        // Bad input fails before any folder is created or any progress is reported.
        ArgumentException.ThrowIfNullOrWhiteSpace(inputPath);
        if (!File.Exists(inputPath))
        {
            throw new FileNotFoundException("File gambar tidak ditemukan.", inputPath);
        }

        // With no folder given, output goes to a fixed subfolder of the temp path; CreateDirectory
        // is a no-op when the folder already exists.
        outputDirectory ??= Path.Combine(Path.GetTempPath(), "bravatix-design-tools");
        Directory.CreateDirectory(outputDirectory);

        Report(5, "Menyiapkan gambar…", progress);

        // Vectorizing takes over the whole request; the OCR, enhance, upscale and raster options
        // are not applied on this path.
        if (options.RunVectorize)
        {
            var vec = options.Vectorize ?? new VectorizeOptions();
            var vectorResult = await VtracerVectorizer.VectorizeAsync(
                inputPath,
                vec,
                progress,
                outputDirectory,
                cancellationToken).ConfigureAwait(false);
            // The preview PNG is reported as the main output when there is one, otherwise the SVG
            // path stands in.
            return new DesignToolsResult
            {
                OutputPath = vectorResult.PreviewPngPath ?? vectorResult.SvgPath,
                SvgPath = vectorResult.SvgPath,
                PdfPath = vectorResult.PdfPath,
                EpsPath = vectorResult.EpsPath,
                Width = vectorResult.Width,
                Height = vectorResult.Height,
                EngineTag = vectorResult.Engine
            };
        }

        string? extractedText = null;
        // OCR decodes the file on its own, so it reads the untouched original rather than the
        // enhanced pixels.
        if (options.RunOcr)
        {
            Report(15, "Membaca teks (OCR)…", progress);
            extractedText = await ExtractTextAsync(inputPath, cancellationToken).ConfigureAwait(false);
        }

        // Any one of these settings asks for resizing; an UpscaleFactor of exactly 1 with no
        // target sizes means no upscale.
        bool needsUpscale = options.UpscaleFactor > 1
            || options.UpscaleTargetWidth > 0
            || options.UpscaleTargetHeight > 0
            || options.UpscaleLongestEdge > 0;
        bool needsGpuPipeline = options.Enhance || options.Raster || needsUpscale;

        Report(20, "Membaca file…", progress);
        using var source = SKBitmap.Decode(inputPath)
            ?? throw new InvalidOperationException("Gagal membaca gambar.");

        // OCR-only or no-op requests return the input path itself, so no file is written.
        if (!needsGpuPipeline)
        {
            Report(100, "Selesai", progress);
            return new DesignToolsResult
            {
                OutputPath = inputPath,
                ExtractedText = extractedText,
                Width = source.Width,
                Height = source.Height
            };
        }

        // The source is drawn into a fixed Rgba8888 unpremultiplied bitmap, so every later
        // per-pixel step sees one known pixel layout whatever the file's format.
        using var working = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        using (var canvas = new SKCanvas(working))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(source, 0, 0);
        }

        if (options.Enhance)
        {
            Report(80, "Enhance warna & ketajaman…", progress);
            EnhanceColors(
                working,
                Math.Clamp(options.EnhanceContrast, 0, 100),
                Math.Clamp(options.EnhanceVibrance, 0, 100),
                Math.Clamp(options.EnhanceSharpness, 0, 100),
                Math.Clamp(options.EnhanceBrightness, 0, 100));
        }

        // finalBitmap starts as working, which its using disposes; scaled tracks only the extra
        // upscaled bitmap so the finally block frees that one alone.
        SKBitmap finalBitmap = working;
        SKBitmap? scaled = null;

        try
        {
            if (needsUpscale)
            {
                int srcW = finalBitmap.Width;
                int srcH = finalBitmap.Height;
                // A factor of 1 or below becomes 4, so the resolver gets a real multiplier when
                // only target sizes drive the resize.
                var (outW, outH) = OnnxRealEsrganUpscaler.ResolveTargetSize(
                    srcW,
                    srcH,
                    factor: options.UpscaleFactor <= 1 ? 4 : options.UpscaleFactor,
                    options.UpscaleTargetWidth,
                    options.UpscaleTargetHeight,
                    options.UpscaleLongestEdge);
                // When the resolver keeps the size unchanged, the image is still enlarged: ceil of
                // 2.0 or 1.5 is 2, so n is 2 either way and 800×600 becomes 1600×1200.
                if (outW == srcW && outH == srcH)
                {
                    double mult = Math.Max(srcW, srcH) < 1600 ? 2.0 : 1.5;
                    int n = Math.Max(2, (int)Math.Ceiling(mult));
                    outW = srcW * n;
                    outH = srcH * n;
                }

                Report(88, $"Scale up {srcW}×{srcH} → {outW}×{outH}…", progress);
                bool ran = false;
                SKBitmap? upscaled = null;
                // AI upscaling is tried first; any exception from it falls back to Mitchell
                // resampling with the stronger 0.55 sharpen.
                if (options.UseAiUpscale)
                {
                    try
                    {
                        upscaled = OnnxRealEsrganUpscaler.Upscale(
                            finalBitmap,
                            outW,
                            outH,
                            options.UpscaleAiProfile,
                            progress,
                            cancellationToken);
                        ran = true;
                    }
                    catch (Exception ex)
                    {
                        Report(90, $"AI gagal ({ex.Message}) — pakai tajam klasik…", progress);
                        upscaled = UpscaleLanczos(finalBitmap, outW, outH);
                        ApplyLightOutputSharpen(upscaled, amount: 0.55f);
                    }
                }
                else
                {
                    upscaled = UpscaleLanczos(finalBitmap, outW, outH);
                    ApplyLightOutputSharpen(upscaled, amount: 0.55f);
                }

                // ran is true only when the AI path succeeded; that output gets a lighter 0.35
                // sharpen than the 0.55 used after resampling.
                if (ran)
                {
                    ApplyLightOutputSharpen(upscaled!, amount: 0.35f);
                }

                scaled = upscaled!;
                finalBitmap = scaled;
            }

            // Halftone runs after upscaling, so dot radius and grid spacing are measured in output
            // pixels.
            if (options.Raster)
            {
                Report(92, "Menerapkan raster…", progress);
                ApplyHalftone(finalBitmap, options);
            }

            Report(95, "Menyimpan hasil…", progress);
            // The file name carries a local timestamp to the second.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var outPath = Path.Combine(outputDirectory, $"design-tools-{stamp}.png");
            SavePngUnpremul(finalBitmap, outPath);
            cancellationToken.ThrowIfCancellationRequested();
            Report(100, "Selesai", progress);

            return new DesignToolsResult
            {
                OutputPath = outPath,
                ExtractedText = extractedText,
                Width = finalBitmap.Width,
                Height = finalBitmap.Height
            };
        }
        finally
        {
            // Only the upscaled bitmap is freed here; working and source are released by their
            // using declarations.
            scaled?.Dispose();
        }
    }

    /// <summary>Ekstrak teks dari gambar menggunakan Windows OCR.</summary>
    public static async Task<string> ExtractTextAsync(string inputPath, CancellationToken cancellationToken = default)
    {
        // The user's profile languages are tried first, then Indonesian, then English.
        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine is null)
        {
            engine = OcrEngine.TryCreateFromLanguage(new Language("id"))
                ?? OcrEngine.TryCreateFromLanguage(new Language("en"));
        }

        // With no engine the method returns a readable message instead of throwing, so callers get
        // a string either way.
        if (engine is null)
        {
            return "(OCR Windows tidak tersedia di PC ini. Pasang paket bahasa OCR di Settings → Time & language → Language.)";
        }

        // The file is copied into an in-memory WinRT stream because BitmapDecoder needs an
        // IRandomAccessStream.
        byte[] bytes = await File.ReadAllBytesAsync(inputPath, cancellationToken).ConfigureAwait(false);
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        // Writing leaves the position at the end; rewinding is needed before the decoder reads
        // from the start.
        stream.Seek(0);

        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        // The image is decoded to Bgra8 premultiplied before it is handed to the OCR engine.
        using var softwareBitmap = await decoder.GetSoftwareBitmapAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);

        var result = await engine.RecognizeAsync(softwareBitmap);
        // The token is checked here only after recognition has finished; the awaited WinRT calls
        // above are not given it.
        cancellationToken.ThrowIfCancellationRequested();

        // Each recognised line is trimmed and blank lines are dropped, so the result joins
        // non-empty lines with the platform newline.
        var lines = result.Lines.Select(l => l.Text.Trim()).Where(t => t.Length > 0);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Copies the pixels into a new unpremultiplied Rgba8888 bitmap before encoding it as PNG.
    /// </summary>
    private static void SavePngUnpremul(SKBitmap source, string outPath)
    {
        using var straight = new SKBitmap(new SKImageInfo(source.Width, source.Height,
            SKColorType.Rgba8888, SKAlphaType.Unpremul));
        var pixels = source.Pixels;
        var unpremul = new SKColor[pixels.Length];
        for (int i = 0; i < pixels.Length; i++)
        {
            var p = pixels[i];
            // Fully transparent pixels are zeroed to 0,0,0,0 so that no stray colour is stored
            // under alpha 0.
            unpremul[i] = p.Alpha == 0
                ? new SKColor(0, 0, 0, 0)
                : p;
        }
        straight.Pixels = unpremul;

        using var image = SKImage.FromBitmap(straight);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var fs = File.Create(outPath);
        data.SaveTo(fs);
    }

    private static float Luminance(SKColor c) => 0.299f * c.Red + 0.587f * c.Green + 0.114f * c.Blue;

    private static int Max3(byte a, byte b, byte c) => Math.Max(a, Math.Max(b, c));

    private static int Min3(byte a, byte b, byte c) => Math.Min(a, Math.Min(b, c));

    private static void EnhanceColors(
        SKBitmap bitmap,
        int contrastPct,
        int vibrancePct,
        int sharpnessPct,
        int brightnessPct)
    {
        int width = bitmap.Width;
        int height = bitmap.Height;
        var pixels = bitmap.Pixels;

        // Percentages map to working ranges: contrast 0.85–1.6, vibrance 0.7–1.6, brightness
        // offset ±0.175 around 50, and sharpen 0–1.35. For example, 50 gives contrast 1.225 and
        // vibrance 1.15.
        float contrast = 0.85f + (contrastPct / 100f) * 0.75f;
        float vibrance = 0.7f + (vibrancePct / 100f) * 0.9f;
        float brightnessOffset = ((brightnessPct - 50) / 100f) * 0.35f;
        float sharpen = (sharpnessPct / 100f) * 1.35f;

        for (int i = 0; i < pixels.Length; i++)
        {
            var px = pixels[i];
            // Nearly transparent pixels (alpha under 8) are left as they are in both the colour
            // and sharpen passes.
            if (px.Alpha < 8)
            {
                continue;
            }

            float r = px.Red / 255f;
            float g = px.Green / 255f;
            float b = px.Blue / 255f;

            // Brightness shifts all channels equally and is clamped before contrast, so contrast
            // always works on values in 0..1.
            r = Math.Clamp(r + brightnessOffset, 0f, 1f);
            g = Math.Clamp(g + brightnessOffset, 0f, 1f);
            b = Math.Clamp(b + brightnessOffset, 0f, 1f);

            r = ApplySoftContrast(r, contrast);
            g = ApplySoftContrast(g, contrast);
            b = ApplySoftContrast(b, contrast);

            // sat is the channel spread. With vibrance 1.15 and sat 0.2, the damping term is
            // 1-0.25, so boost is 1.1125; spreads of 0.68 or more keep only 15% of the change.
            float maxRgb = Math.Max(r, Math.Max(g, b));
            float minRgb = Math.Min(r, Math.Min(g, b));
            float sat = maxRgb - minRgb;
            float luma = 0.299f * r + 0.587f * g + 0.114f * b;
            // Vibrance: the change (vibrance - 1) is damped on already saturated pixels; they keep their colour.
            float boost = 1f + (vibrance - 1f) * (1f - Math.Clamp(sat * 1.25f, 0f, 0.85f));

            // Each channel is pushed away from, or pulled toward, the pixel's luma, which changes
            // saturation while roughly holding its brightness.
            r = luma + (r - luma) * boost;
            g = luma + (g - luma) * boost;
            b = luma + (b - luma) * boost;

            pixels[i] = new SKColor(
                (byte)Math.Clamp((int)MathF.Round(r * 255f), 0, 255),
                (byte)Math.Clamp((int)MathF.Round(g * 255f), 0, 255),
                (byte)Math.Clamp((int)MathF.Round(b * 255f), 0, 255),
                px.Alpha);
        }

        // Sharpening is skipped for tiny amounts and for images under 3×3, which have no interior
        // pixels to convolve.
        if (sharpen > 0.02f && width >= 3 && height >= 3)
        {
            ApplyUnsharpMask(pixels, width, height, amount: sharpen, threshold: 4);
        }

        bitmap.Pixels = pixels;
    }

    /// <summary>
    /// Blends the value toward a smoothstep S-curve and then scales it about 0.5. For x 0.25 and
    /// strength 1.225, smooth is 0.156, blend is 0.691, eased is 0.185 and the result is about
    /// 0.114.
    /// </summary>
    private static float ApplySoftContrast(float x, float strength)
    {
        x = Math.Clamp(x, 0f, 1f);
        float smooth = x * x * (3f - 2f * x);
        // blend grows with strength: 0.85 gives about 0.37, and strengths of about 1.59 and up
        // give the full S-curve.
        float blend = Math.Clamp((strength - 1f) * 0.85f + 0.5f, 0f, 1f);
        float eased = x * (1f - blend) + smooth * blend;
        return Math.Clamp(0.5f + (eased - 0.5f) * strength, 0f, 1f);
    }

    /// <summary>Unsharp mask dengan blur 3×3 — cepat, cocok untuk semua ukuran.</summary>
    private static void ApplyUnsharpMask(SKColor[] pixels, int w, int h, float amount, int threshold)
    {
        // Reads come from a snapshot, so pixels that are already sharpened do not feed the blur of
        // their neighbours.
        var copy = (SKColor[])pixels.Clone();
        // The one-pixel border is skipped, which keeps the 3×3 window inside the image.
        for (int y = 1; y < h - 1; y++)
        {
            for (int x = 1; x < w - 1; x++)
            {
                int idx = y * w + x;
                var center = copy[idx];
                if (center.Alpha < 8)
                {
                    continue;
                }

                float r = 0, g = 0, b = 0, wSum = 0;
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        var n = copy[(y + dy) * w + (x + dx)];
                        if (n.Alpha < 8)
                        {
                            continue;
                        }

                        // The centre weighs 4 and each opaque neighbour 1, so a fully opaque
                        // window sums to 12; transparent neighbours are dropped from both sum and
                        // weight.
                        float weight = (dx == 0 && dy == 0) ? 4f : 1f;
                        r += n.Red * weight;
                        g += n.Green * weight;
                        b += n.Blue * weight;
                        wSum += weight;
                    }
                }

                if (wSum < 1f)
                {
                    continue;
                }

                float blurR = r / wSum;
                float blurG = g / wSum;
                float blurB = b / wSum;
                float diffR = center.Red - blurR;
                float diffG = center.Green - blurG;
                float diffB = center.Blue - blurB;

                // Differences below the threshold in every channel are left alone, which keeps
                // flat areas and noise from being amplified.
                if (Math.Abs(diffR) < threshold && Math.Abs(diffG) < threshold && Math.Abs(diffB) < threshold)
                {
                    continue;
                }

                pixels[idx] = new SKColor(
                    (byte)Math.Clamp((int)MathF.Round(center.Red + diffR * amount), 0, 255),
                    (byte)Math.Clamp((int)MathF.Round(center.Green + diffG * amount), 0, 255),
                    (byte)Math.Clamp((int)MathF.Round(center.Blue + diffB * amount), 0, 255),
                    center.Alpha);
            }
        }
    }

    /// <summary>
    /// Resamples by drawing the source into a new bitmap of the target size with Mitchell cubic
    /// sampling; the caller owns and disposes the result.
    /// </summary>
    private static SKBitmap UpscaleLanczos(SKBitmap source, int width, int height)
    {
        var output = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        using (var canvas = new SKCanvas(output))
        {
            canvas.Clear(SKColors.Transparent);
            using var img = SKImage.FromBitmap(source);
            var sampling = new SKSamplingOptions(SKCubicResampler.Mitchell);
            canvas.DrawImage(img,
                SKRect.Create(output.Width, output.Height),
                sampling);
        }
        return output;
    }

    /// <summary>Tajam ringan pada output high-res.</summary>
    private static void ApplyLightOutputSharpen(SKBitmap bitmap, float amount = 0.55f)
    {
        // Bitmaps under 4 pixels on a side are returned unchanged.
        if (bitmap.Width < 4 || bitmap.Height < 4)
        {
            return;
        }

        // The amount is kept between 0.1 and 1.2 whatever the caller passes.
        amount = Math.Clamp(amount, 0.1f, 1.2f);

        // The copy is the unmodified source for both the blur and the unsharp pass, while writes
        // go to a separate array.
        using var source = bitmap.Copy();
        int w = bitmap.Width;
        int h = bitmap.Height;
        var src = source.Pixels;
        var blur = new SKColor[src.Length];

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int idx = y * w + x;
                byte a0 = src[idx].Alpha;
                if (a0 < 8)
                {
                    blur[idx] = src[idx];
                    continue;
                }

                // Box average of the opaque pixels in the 3×3 window, clipped at the image edges;
                // a corner pixel averages up to 4 pixels.
                long sumR = 0, sumG = 0, sumB = 0, count = 0;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int yy = y + dy;
                    if (yy < 0 || yy >= h)
                    {
                        continue;
                    }

                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int xx = x + dx;
                        if (xx < 0 || xx >= w)
                        {
                            continue;
                        }

                        var n = src[yy * w + xx];
                        if (n.Alpha < 8)
                        {
                            continue;
                        }

                        sumR += n.Red;
                        sumG += n.Green;
                        sumB += n.Blue;
                        count++;
                    }
                }

                // When no neighbour is opaque enough, the pixel is its own blur, so its difference
                // is zero and it stays the same.
                if (count == 0)
                {
                    blur[idx] = src[idx];
                    continue;
                }

                blur[idx] = new SKColor(
                    (byte)(sumR / count),
                    (byte)(sumG / count),
                    (byte)(sumB / count),
                    a0);
            }
        }

        // Unsharp: hanya pada piksel yang alpha opaque, scaling kecil.
        var dst = bitmap.Pixels;
        // Each opaque pixel is pushed away from its local mean by amount times the difference,
        // then clamped to a byte.
        for (int i = 0; i < dst.Length; i++)
        {
            var c = src[i];
            if (c.Alpha < 8)
            {
                continue;
            }

            var b = blur[i];
            float dR = c.Red - b.Red;
            float dG = c.Green - b.Green;
            float dB = c.Blue - b.Blue;
            dst[i] = new SKColor(
                (byte)Math.Clamp((int)MathF.Round(c.Red + dR * amount), 0, 255),
                (byte)Math.Clamp((int)MathF.Round(c.Green + dG * amount), 0, 255),
                (byte)Math.Clamp((int)MathF.Round(c.Blue + dB * amount), 0, 255),
                c.Alpha);
        }

        bitmap.Pixels = dst;
    }

    /// <summary>
    /// Replaces the bitmap's pixels with a halftone: either a single grey plate or up to four CMYK
    /// plates, each screened on its own rotated dot grid.
    /// </summary>
    private static void ApplyHalftone(SKBitmap bitmap, DesignToolsOptions options)
    {
        float maxRadius = ResolveRasterMaxRadius(options);
        // Dot centres sit one diameter apart; density 55 gives a radius of 6.25 and a cell of 12.5
        // pixels.
        float gridCell = maxRadius * 2f;
        var dotShape = options.RasterDotShape;
        bool whiteGapFill = options.RasterGapFill == RasterGapFill.White;
        float blackBoost = Math.Clamp(options.RasterBlackBoost, 0, 100) / 100f;
        int rasterContrastUi = Math.Clamp(options.RasterContrast, 0, 100);

        int width = bitmap.Width;
        int height = bitmap.Height;
        if (width < 1 || height < 1)
        {
            return;
        }

        // Pre-contrast works on a copy, so the bitmap keeps its pixels until the final assignment.
        var source = bitmap.Pixels.ToArray();

        // A contrast of 50 is neutral and skips the pass.
        if (rasterContrastUi != 50)
        {
            ApplyRasterPreContrast(source, rasterContrastUi);
        }

        int n = width * height;
        var output = new SKColor[n];

        if (options.RasterMode == RasterColorMode.Mono)
        {
            var inkMono = new float[n];
            float monoAngle = NormalizeAngle(options.RasterAngleK);
            ScreenCmykPlate(
                source, width, height, maxRadius, gridCell, monoAngle, dotShape,
                inkOfPixel: px =>
                {
                    float baseInk = RgbToGrayInk(px);
                    // In mono mode black boost scales the ink by up to 2× before clamping, so
                    // mid-grey 0.5 at boost 100 becomes solid.
                    return Math.Clamp(baseInk + (blackBoost * baseInk), 0f, 1f);
                },
                acc: inkMono);

            for (int i = 0; i < n; i++)
            {
                float v = Math.Clamp(inkMono[i], 0f, 1f);
                // Coverage below 0.004 counts as paper: white when gaps are filled, otherwise
                // transparent.
                if (v < 0.004f)
                {
                    output[i] = whiteGapFill ? SKColors.White : SKColors.Transparent;
                    continue;
                }
                // With white fill the ink becomes an opaque grey level; otherwise it becomes black
                // with alpha equal to the coverage.
                byte toneByte = (byte)Math.Clamp((int)MathF.Round((1f - v) * 255f), 0, 255);
                output[i] = whiteGapFill
                    ? new SKColor(toneByte, toneByte, toneByte, (byte)255)
                    : new SKColor(0, 0, 0, (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255));
            }

            bitmap.Pixels = output;
            return;
        }

        // Disabled plates keep all-zero ink arrays, so they add nothing to the composite.
        var inkC = new float[n];
        var inkM = new float[n];
        var inkY = new float[n];
        var inkK = new float[n];

        if (options.RasterPlateC)
        {
            ScreenCmykPlate(
                source, width, height, maxRadius, gridCell,
                NormalizeAngle(options.RasterAngleC), dotShape, RgbToC, inkC);
        }

        if (options.RasterPlateM)
        {
            ScreenCmykPlate(
                source, width, height, maxRadius, gridCell,
                NormalizeAngle(options.RasterAngleM), dotShape, RgbToM, inkM);
        }

        if (options.RasterPlateY)
        {
            ScreenCmykPlate(
                source, width, height, maxRadius, gridCell,
                NormalizeAngle(options.RasterAngleY), dotShape, RgbToY, inkY);
        }

        if (options.RasterPlateK)
        {
            ScreenCmykPlate(
                source, width, height, maxRadius, gridCell,
                NormalizeAngle(options.RasterAngleK), dotShape,
                px =>
                {
                    float baseK = RgbToK(px);
                    // The K boost has a 0.35 floor term, so any pixel with black ink gains at
                    // least 0.35×boost; K 0.2 at boost 1 becomes 0.2+0.48=0.68.
                    return Math.Clamp(baseK + (blackBoost * (0.35f + (0.65f * baseK))), 0f, 1f);
                },
                inkK);
        }

        for (int i = 0; i < n; i++)
        {
            float c = Math.Clamp(inkC[i], 0f, 1f);
            float m = Math.Clamp(inkM[i], 0f, 1f);
            float y = Math.Clamp(inkY[i], 0f, 1f);
            float k = Math.Clamp(inkK[i], 0f, 1f);

            // Gabungan semu-subtractive antar-plat (tidak memakai Max() agresif → lebih terasa setengah nada).
            float keep = (1f - c) * (1f - m) * (1f - y) * (1f - k);
            // combinedInk is 1 minus the product of the four inverses; for example c 0.5 and k 0.5
            // with no M or Y give keep 0.25 and ink 0.75.
            float combinedInk = 1f - keep;
            if (combinedInk < 0.004f)
            {
                output[i] = whiteGapFill ? SKColors.White : SKColors.Transparent;
                continue;
            }

            // Each RGB channel keeps light through its own complementary plate and black: red
            // through C and K, green through M and K, blue through Y and K.
            float ocKeep = (1f - c) * (1f - k);
            float omKeep = (1f - m) * (1f - k);
            float okKeep = (1f - y) * (1f - k);

            if (whiteGapFill)
            {
                // With white fill, each channel is mixed toward white by the uncovered share, and
                // the pixel is written opaque.
                ocKeep = (ocKeep * combinedInk) + (1f - combinedInk);
                omKeep = (omKeep * combinedInk) + (1f - combinedInk);
                okKeep = (okKeep * combinedInk) + (1f - combinedInk);
                output[i] = new SKColor(
                    (byte)Math.Clamp((int)MathF.Round(ocKeep * 255f), 0, 255),
                    (byte)Math.Clamp((int)MathF.Round(omKeep * 255f), 0, 255),
                    (byte)Math.Clamp((int)MathF.Round(okKeep * 255f), 0, 255),
                    (byte)255);
            }
            else
            {
                // Without fill the plate colours are kept as they are, and the combined coverage
                // becomes alpha.
                output[i] = new SKColor(
                    (byte)Math.Clamp((int)MathF.Round(ocKeep * 255f), 0, 255),
                    (byte)Math.Clamp((int)MathF.Round(omKeep * 255f), 0, 255),
                    (byte)Math.Clamp((int)MathF.Round(okKeep * 255f), 0, 255),
                    (byte)Math.Clamp((int)MathF.Round(combinedInk * 255f), 0, 255));
            }
        }

        bitmap.Pixels = output;
    }

    /// <summary>
    /// Maks. radius titik (px). <see cref="DesignToolsOptions.RasterMaxRadius"/> &gt; 0 mengatur langsung;
    /// jika tidak, dipetakan dari <see cref="DesignToolsOptions.RasterDensity"/> agar satu slider UI tetap.
    /// </summary>
    private static float ResolveRasterMaxRadius(DesignToolsOptions options)
    {
        // A direct radius overrides the density setting and is kept between 2.5 and 40 pixels.
        if (options.RasterMaxRadius > 0)
        {
            return Math.Clamp((float)options.RasterMaxRadius, 2.5f, 40f);
        }

        // Density 10 (jarang) → besar; 100 (rapat) → kecil — kurva halus (smoothstep)
        float t = (Math.Clamp(options.RasterDensity, 10, 100) - 10f) / (100f - 10f);
        // Smoothstep of the density position gives radius 10 at density 10, 6.25 at 55 and 2.5 at
        // 100.
        float u = t * t * (3f - (2f * t));
        return Math.Clamp(10f - (u * (10f - 2.5f)), 2.5f, 10f);
    }

    private static float NormalizeAngle(float deg)
    {
        // Folds angles into [0,180): 200 becomes 20 and -15 becomes 165. A dot grid repeats every
        // 180 degrees.
        deg %= 180f;
        if (deg < 0f)
        {
            deg += 180f;
        }

        return deg;
    }

    private static float RgbToGrayInk(SKColor px)
    {
        // Ink is the inverse of Rec. 601 luma, scaled by alpha so that transparent pixels carry no
        // ink.
        float luma = ((0.299f * px.Red) + (0.587f * px.Green) + (0.114f * px.Blue)) / 255f;
        float baseInk = 1f - luma;
        return baseInk * (px.Alpha / 255f);
    }

    private static void ApplyRasterPreContrast(SKColor[] pixels, int contrastUi)
    {
        // UI 0–100 maps to a linear factor of 0.15–1.85 about mid-grey; 75 gives 1.425.
        float delta = (contrastUi - 50) / 50f;
        float factor = 1f + (delta * 0.85f);

        float Map(byte v)
        {
            float t = v / 255f;
            return Math.Clamp(((t - 0.5f) * factor) + 0.5f, 0f, 1f);
        }

        for (int i = 0; i < pixels.Length; i++)
        {
            var px = pixels[i];
            if (px.Alpha < 8)
            {
                continue;
            }

            byte r = (byte)Math.Clamp((int)MathF.Round(Map(px.Red) * 255f), 0, 255);
            byte g = (byte)Math.Clamp((int)MathF.Round(Map(px.Green) * 255f), 0, 255);
            byte b = (byte)Math.Clamp((int)MathF.Round(Map(px.Blue) * 255f), 0, 255);
            pixels[i] = new SKColor(r, g, b, px.Alpha);
        }
    }

    /// <summary>
    /// Each plate helper takes one channel from the CMYK split and scales it by alpha, as the grey
    /// ink does.
    /// </summary>
    private static float RgbToC(SKColor px)
    {
        RgbToCmyk(px, out float c, out _, out _, out _);
        return c * (px.Alpha / 255f);
    }

    private static float RgbToM(SKColor px)
    {
        RgbToCmyk(px, out _, out float m, out _, out _);
        return m * (px.Alpha / 255f);
    }

    private static float RgbToY(SKColor px)
    {
        RgbToCmyk(px, out _, out _, out float y, out _);
        return y * (px.Alpha / 255f);
    }

    private static float RgbToK(SKColor px)
    {
        RgbToCmyk(px, out _, out _, out _, out float k);
        return k * (px.Alpha / 255f);
    }

    private static void RgbToCmyk(SKColor px, out float c, out float m, out float y, out float k)
    {
        float r = px.Red / 255f;
        float g = px.Green / 255f;
        float b = px.Blue / 255f;
        // Naive RGB to CMYK conversion: orange (255,128,0) gives K 0, C 0, M about 0.5 and Y 1.
        k = 1f - MathF.Max(r, MathF.Max(g, b));
        // Near-black pixels are forced to pure K, which also keeps the division below away from
        // zero.
        if (k >= 0.999f)
        {
            c = m = y = 0f;
            k = 1f;
            return;
        }

        float denom = 1f - k;
        c = (1f - r - k) / denom;
        m = (1f - g - k) / denom;
        y = (1f - b - k) / denom;
        c = Math.Clamp(c, 0f, 1f);
        m = Math.Clamp(m, 0f, 1f);
        y = Math.Clamp(y, 0f, 1f);
    }

    /// <summary>
    /// Satu plat halftone seperti CMYK (titik hanya di zona nede ink plat ini).
    /// <paramref name="cell"/> = jarak antar-pusat titik (px); <paramref name="maxRadius"/> = ink padat maks.
    /// </summary>
    private static void ScreenCmykPlate(
        SKColor[] source,
        int w,
        int h,
        float maxRadius,
        float cell,
        float angleDeg,
        RasterDotShape shape,
        Func<SKColor, float> inkOfPixel,
        float[] acc)
    {
        // The plate's grid is rotated by this angle; the cos and sin values are also passed on to
        // orient each dot's shape.
        float a = angleDeg * (MathF.PI / 180f);
        float cos = MathF.Cos(a);
        float sin = MathF.Sin(a);

        // Dot edges soften over 0.55–1.15 pixels, growing with dot size.
        float soft = Math.Clamp(maxRadius * 0.22f, 0.55f, 1.15f);
        // The index range covers the image diagonal plus two cells, so a grid rotated by any angle
        // still reaches every corner; centres outside the image plus a one-cell margin are dropped
        // below.
        float range = MathF.Sqrt(w * w + h * h) + (cell * 2f);
        int dMin = (int)MathF.Floor(-range / cell) - 1;
        int dMax = (int)MathF.Ceiling(range / cell) + 1;

        for (int v = dMin; v <= dMax; v++)
        {
            for (int u = dMin; u <= dMax; u++)
            {
                // Cell centres sit at half-cell offsets in grid space and are then rotated into
                // image coordinates.
                float ru = (u + 0.5f) * cell;
                float rv = (v + 0.5f) * cell;
                float cx = (ru * cos) - (rv * sin);
                float cy = (ru * sin) + (rv * cos);

                if (cx < -cell || cx > w + cell || cy < -cell || cy > h + cell)
                {
                    continue;
                }

                if (!TrySamplePlateInk(source, w, h, cx, cy, cell, inkOfPixel, out float ink))
                {
                    continue;
                }

                // Dot radius follows the square root of ink after a 0.92 power curve, so dot area
                // grows roughly in line with ink; dots under 0.32 pixels are not drawn.
                ink = MathF.Pow(Math.Clamp(ink, 0f, 1f), 0.92f);
                float radius = maxRadius * MathF.Sqrt(ink);
                if (radius < 0.32f)
                {
                    continue;
                }

                StampSoftDot(acc, w, h, cx, cy, radius, soft, inkStrength: ink, shape, cos, sin);
            }
        }
    }

    /// <summary>Rerata ink di zona sel.</summary>
    private static bool TrySamplePlateInk(
        SKColor[] source,
        int w,
        int h,
        float cx,
        float cy,
        float cell,
        Func<SKColor, float> inkOfPixel,
        out float ink)
    {
        ink = 0f;
        float half = cell * 0.5f;
        // The sampling box is one cell square around the dot centre, clipped to the image.
        int x0 = Math.Max(0, (int)MathF.Floor(cx - half));
        int y0 = Math.Max(0, (int)MathF.Floor(cy - half));
        int x1 = Math.Min(w, (int)MathF.Ceiling(cx + half));
        int y1 = Math.Min(h, (int)MathF.Ceiling(cy + half));
        if (x0 >= x1 || y0 >= y1)
        {
            return false;
        }

        double sum = 0;
        int count = 0;
        for (int py = y0; py < y1; py++)
        {
            int row = py * w;
            for (int px = x0; px < x1; px++)
            {
                var px32 = source[row + px];
                // Pixels with alpha under 12 are left out of the average.
                if (px32.Alpha < 12)
                {
                    continue;
                }

                count++;
                sum += inkOfPixel(px32);
            }
        }

        int area = (x1 - x0) * (y1 - y0);
        // At least a twelfth of the box must be opaque; otherwise no dot is placed, which stops
        // stray dots along transparent edges.
        if (count < Math.Max(1, area / 12))
        {
            return false;
        }

        ink = (float)(sum / count);
        // Average ink of 0.018 or less counts as empty, so no dot is drawn.
        return ink > 0.018f;
    }

    private static void StampSoftDot(
        float[] acc,
        int w,
        int h,
        float cx,
        float cy,
        float radius,
        float soft,
        float inkStrength,
        RasterDotShape shape,
        float cos,
        float sin)
    {
        // The scanned box is the radius plus the soft edge plus 1.5 pixels, clamped to the image.
        float pad = radius + soft + 1.5f;
        int x0 = Math.Max(0, (int)MathF.Floor(cx - pad));
        int x1 = Math.Min(w - 1, (int)MathF.Ceiling(cx + pad));
        int y0 = Math.Max(0, (int)MathF.Floor(cy - pad));
        int y1 = Math.Min(h - 1, (int)MathF.Ceiling(cy + pad));

        for (int py = y0; py <= y1; py++)
        {
            int row = py * w;
            for (int px = x0; px <= x1; px++)
            {
                float dx = (px + 0.5f) - cx;
                float dy = (py + 0.5f) - cy;
                // Pixel offsets are rotated into the dot's frame, so ellipse and line shapes
                // follow the plate angle.
                float rx = (dx * cos) + (dy * sin);
                float ry = (-dx * sin) + (dy * cos);
                // Ellipse divides ry² by 0.62², squashing the dot across the grid; Line measures
                // mainly across ry, with an 8% pull along rx; Square uses the Chebyshev distance.
                float dist = shape switch
                {
                    RasterDotShape.Ellipse => MathF.Sqrt((rx * rx) + ((ry * ry) / 0.3844f)),
                    RasterDotShape.Line => MathF.Abs(ry) + (MathF.Abs(rx) * 0.08f),
                    RasterDotShape.Square => MathF.Max(MathF.Abs(rx), MathF.Abs(ry)),
                    _ => MathF.Sqrt((rx * rx) + (ry * ry))
                };

                float d = dist;
                // Lines get a tighter soft edge of 55% of soft, but no less than 0.35 pixels.
                float lineSoft = shape == RasterDotShape.Line
                    ? Math.Clamp(soft * 0.55f, 0.35f, soft)
                    : soft;
                // Coverage falls linearly from 1 inside the radius to 0 at radius plus soft, then
                // smoothstep eases the edge.
                float m = Math.Clamp((radius + lineSoft - d) / lineSoft, 0f, 1f);
                if (m <= 0.001f)
                {
                    continue;
                }

                m = m * m * (3f - (2f * m));
                int idx = row + px;
                float val = inkStrength * m;
                // Overlapping dots keep the strongest value instead of adding up, so acc stays at
                // or below 1.
                if (val > acc[idx])
                {
                    acc[idx] = Math.Min(1f, val);
                }
            }
        }
    }

    /// <summary>
    /// Sends a percentage and a message; a null reporter makes this a no-op.
    /// </summary>
    private static void Report(int pct, string message, IProgress<BgProgress>? progress)
        => progress?.Report(new BgProgress(pct, message));
}
