using System.Net.Http;
using Bravatix.Native.Services;
using Bravatix.Native.Services.DesignTools;
using SkiaSharp;

namespace Bravatix.Native.Tests;

/// <summary>The designer's queue and history through the client, and the design tools run on small images the tests draw.</summary>
public sealed class DesignerTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own temp folder, removed
    /// with all its files in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("bx-design-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Png(string name, int w, int h, Action<SKCanvas> draw)
    {
        // Undrawn pixels stay at alpha 0. The transparency checks and the cut contour depend on
        // that.
        using var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            draw(canvas);
        }

        var path = Path.Combine(_dir, name);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    private static void Fill(SKCanvas c, SKColor color, float x, float y, float w, float h)
    {
        using var paint = new SKPaint { Color = color };
        c.DrawRect(SKRect.Create(x, y, w, h), paint);
    }

    [Fact]
    public async Task Designer_queue_reads_a_tabs_cards_and_a_refusal_gives_the_servers_message()
    {
        // Replies are served in call order: layout tab, default tab, refusal.
        using var server = new FakeServer()
            .Reply(200, """{"tab":"layout","count":2,"items":[{"kind":"strip","strip_id":9,"strip_number":"STR-009"},{"spk_id":31,"invoice":"INV-0031","customer":"Toko Maju","services":"DTF"}]}""")
            .Reply(200, """{"tab":"job","count":0}""")
            .Reply(403, """{"message":"Hanya untuk desainer."}""");
        var api = new NativeApiClient(server.Url);

        var layout = await api.GetDesignerQueueAsync("layout");

        Assert.Equal("GET", server.Last.Method);
        Assert.Equal("/api/native/v1/designer/queue?tab=layout", server.Last.Path);
        // A strip card shows its strip number. An SPK card shows its invoice.
        Assert.Equal(new[] { "STR-009", "INV-0031" }, layout.Select(i => i.DisplayTitle));
        Assert.Equal("Toko Maju, DTF", layout[1].DisplayDetail);

        // With no tab argument the client asks for "job". A reply without "items" gives an empty
        // list.
        Assert.Empty(await api.GetDesignerQueueAsync());
        Assert.Equal("/api/native/v1/designer/queue?tab=job", server.Last.Path);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetDesignerQueueAsync("job"));
        Assert.Equal("Hanya untuk desainer.", ex.Message);
    }

    [Fact]
    public async Task Designer_history_sends_the_trimmed_range_and_reads_the_items()
    {
        using var server = new FakeServer()
            .Reply(200, """{"from":"2026-12-01","to":"2026-12-10","count":2,"items":[{"kind":"layout","strip_id":9,"title":"STR-009","designer":"Rina"},{"kind":"job","spk_id":31,"customer":"Toko Maju"}]}""")
            .Reply(200, """{"items":[]}""");
        var api = new NativeApiClient(server.Url);

        var history = await api.GetDesignerHistoryAsync(" 2026-12-01 ", "2026-12-10");

        Assert.Equal("/api/native/v1/designer/history?from=2026-12-01&to=2026-12-10", server.Last.Path);
        // An item without a title falls back to "SPK #" plus its spk_id.
        Assert.Equal(new[] { "STR-009", "SPK #31" }, history.Items.Select(i => i.DisplayTitle));
        Assert.Equal("layout", history.Items[0].Kind);

        // A null from and a blank to are both left out of the query.
        await api.GetDesignerHistoryAsync(null, " ");
        Assert.Equal("/api/native/v1/designer/history", server.Last.Path);
    }

    [Fact]
    public async Task Dtf_strip_is_created_filled_given_its_layout_file_and_completed_and_a_refusal_gives_the_servers_message()
    {
        // Five replies, one each for create, add, upload, complete and queue, in that order.
        using var server = new FakeServer()
            .Reply(201, """{"strip":{"id":9,"strip_number":"STR-009","job_count":0}}""")
            .Reply(200, """{"detail":{"strip":{"id":9,"strip_number":"STR-009","job_count":1,"invoice_count_label":"1 invoice di strip","invoice_summary":"INV-0031"},"strip_groups":[{"spk_id":31,"invoice":"INV-0031","customer":"Toko Maju","jobs":[{"id":5,"name":"Logo dada","quantity":12}]}]}}""")
            .Reply(200, """{"ok":true}""")
            .Reply(200, """{"ok":true}""")
            .Reply(422, """{"message":"Strip belum punya file layout."}""");
        var api = new NativeApiClient(server.Url);
        var layout = Path.Combine(_dir, "STR-009.pdf");
        File.WriteAllText(layout, "LAYOUTDATA");

        var created = await api.CreateDtfStripAsync();
        Assert.Equal(("POST", "/api/native/v1/designer/strips"), (server.Last.Method, server.Last.Path));
        Assert.Equal((9, "STR-009"), (created.Strip.Id, created.Strip.DisplayTitle));
        // The reply has no label or summary, so the client builds both parts from the zero count.
        Assert.Equal("0 invoice di strip, belum ada invoice", created.Strip.SubtitleLine);

        var filled = await api.AddSpkToStripAsync(9, 31);
        Assert.Equal(("POST", "/api/native/v1/designer/strips/9/spks"), (server.Last.Method, server.Last.Path));
        Assert.Equal("""{"spk_id":31}""", server.Last.Body);
        Assert.Equal("1 invoice di strip, INV-0031", filled.Strip.SubtitleLine);
        var group = Assert.Single(filled.StripGroups);
        Assert.Equal((31, "Logo dada", 12m), (group.SpkId, Assert.Single(group.Jobs).Name, group.Jobs[0].Quantity));

        await api.UploadStripLayoutFileAsync(9, layout);
        Assert.Equal(("POST", "/api/native/v1/designer/strips/9/layout-file"), (server.Last.Method, server.Last.Path));
        // The layout goes as multipart with field "file", named after the local file's name.
        Assert.StartsWith("multipart/form-data", server.Last.ContentType);
        Assert.Contains("name=file", server.Last.Body);
        Assert.Contains("filename=STR-009.pdf", server.Last.Body);
        Assert.Contains("LAYOUTDATA", server.Last.Body);

        await api.CompleteDtfStripAsync(9);
        // Complete posts an empty JSON object. Accept posts no body at all.
        Assert.Equal(("POST", "/api/native/v1/designer/strips/9/complete", "{}"), (server.Last.Method, server.Last.Path, server.Last.Body));

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.QueueDtfStripAsync(9));
        // The request is recorded even though the 422 makes the call throw.
        Assert.Equal("/api/native/v1/designer/strips/9/queue", server.Last.Path);
        Assert.Equal("Strip belum punya file layout.", ex.Message);
    }

    [Fact]
    public async Task Enhancing_and_scaling_up_keeps_colours_vivid_and_transparency_clear()
    {
        // This is a 16x12 image with an opaque rect from (2,2) to (14,10). Doubled to 32x24, the
        // centre (16,12) maps back to (8,6), inside the rect, and (0,0) stays outside it.
        var input = Png("logo.png", 16, 12, c => Fill(c, new SKColor(200, 80, 40), 2, 2, 12, 8));
        var options = new DesignToolsOptions { Enhance = true, UpscaleFactor = 2, UseAiUpscale = false };

        var result = await DesignImageProcessor.ProcessAsync(input, options, outputDirectory: _dir);

        Assert.Equal((32, 24), (result.Width, result.Height));
        using var output = SKBitmap.Decode(result.OutputPath);
        Assert.Equal((32, 24), (output.Width, output.Height));
        // Enhancing must not fill the transparent border.
        Assert.Equal(0, output.GetPixel(0, 0).Alpha);
        var centre = output.GetPixel(16, 12);
        Assert.Equal(255, centre.Alpha);
        // (200, 80, 40): contrast stretches it and a vivid colour stays vivid.
        Assert.True(centre.Red > 220 && centre.Green < 80 && centre.Blue < 20, centre.ToString());

        // A missing input throws FileNotFoundException and is not processed.
        await Assert.ThrowsAsync<FileNotFoundException>(
            () => DesignImageProcessor.ProcessAsync(Path.Combine(_dir, "none.png"), options, outputDirectory: _dir));
    }

    [Fact]
    public async Task Line_label_rasters_dark_areas_into_grey_lines_on_white()
    {
        var input = Png("half.png", 40, 40, c =>
        {
            Fill(c, SKColors.Black, 0, 0, 20, 40);
            Fill(c, SKColors.White, 20, 0, 20, 40);
        });

        var result = await DesignImageProcessor.ProcessAsync(
            input, DesignToolsPipeline.LineLabelOptions(72), progress: null, outputDirectory: _dir);

        using var output = SKBitmap.Decode(result.OutputPath);
        var pixels = output.Pixels;
        // Every output pixel is opaque grey: R, G and B are equal.
        Assert.All(pixels, p => Assert.True(p.Alpha == 255 && p.Red == p.Green && p.Green == p.Blue, p.ToString()));
        // i % 40 is the x of a row-major 40-wide image. Columns 32 to 39, well inside the white
        // half, must stay pure white.
        Assert.All(Enumerable.Range(0, 40 * 40).Where(i => i % 40 >= 32), i => Assert.Equal(SKColors.White, pixels[i]));
        var left = Enumerable.Range(0, 40 * 40).Where(i => i % 40 < 8).Select(i => pixels[i].Red).ToList();
        // The black half must turn into some dark lines (red below 64), not a flat fill.
        Assert.Contains(left, r => r < 64);
    }

    [Fact]
    public async Task Vectorizing_writes_svg_pdf_eps_and_a_preview_with_holes_and_larger_colours_first()
    {
        var input = Png("square.png", 8, 8, c =>
        {
            c.Clear(SKColors.White);
            Fill(c, SKColors.Red, 2, 2, 4, 4);
        });
        var options = new DesignToolsOptions { RunVectorize = true, Vectorize = new VectorizeOptions { CurveMode = "polygon" } };

        var result = await DesignImageProcessor.ProcessAsync(input, options, outputDirectory: _dir);

        var svg = File.ReadAllText(result.SvgPath!);
        Assert.Contains("width=\"8\" height=\"8\" viewBox=\"0 0 8 8\"", svg);
        // 6-bit colour precision: each channel is the middle of its bucket.
        var white = "<path fill=\"#FEFEFE\" fill-rule=\"evenodd\" d=\"M0 0L8 0L8 8L0 8ZM2 2L2 6L6 6L6 2Z\"/>";
        var red = "<path fill=\"#FE0202\" fill-rule=\"evenodd\" d=\"M2 2L6 2L6 6L2 6Z\"/>";
        // White, the larger colour, must come before red, so red draws on top. A missing red path
        // gives -1 and fails the range.
        Assert.InRange(svg.IndexOf(white, StringComparison.Ordinal), 0, svg.IndexOf(red, StringComparison.Ordinal));
        Assert.StartsWith("%PDF-1.4", File.ReadAllText(result.PdfPath!));
        Assert.Contains("%%BoundingBox: 0 0 8 8", File.ReadAllText(result.EpsPath!));
        using var preview = SKBitmap.Decode(result.OutputPath);
        // The preview uses the quantized colour, 254,2,2, not the source's 255,0,0.
        Assert.Equal(new SKColor(254, 2, 2), preview.GetPixel(4, 4));
        Assert.Equal("Tracer kontur", result.EngineTag);
    }

    [Fact]
    public void Tracing_keeps_holes_speckles_are_filled_and_colours_are_reduced()
    {
        var labels = Enumerable.Repeat(0, 25).ToArray();
        // Label -1 means transparent. Label 0 is the first palette entry.
        labels[12] = -1; // a one-pixel transparent hole in a 5x5 block

        // One colour gives one layer with two loops: the outer edge and the hole.
        var layer = Assert.Single(VtracerVectorizer.TraceLayers(labels, 5, 5, [SKColors.Black]));
        Assert.Equal(2, layer.Loops.Count);
        // Index 12 in a 5-wide grid is (2,2). Its loop runs opposite to the outer one.
        Assert.Contains("d=\"M0 0L5 0L5 5L0 5ZM3 2L2 2L2 3L3 3Z\"", VtracerVectorizer.BuildSvg([layer], 5, 5, smooth: false, precision: 2));
        // Smoothing starts at edge midpoints, such as (0, 2.5), and turns each corner into a
        // quadratic curve.
        Assert.Contains("d=\"M0 2.5Q0 0 2.5 0Q5 0 5 2.5Q5 5 2.5 5Q0 5 0 2.5Z", VtracerVectorizer.BuildSvg([layer], 5, 5, smooth: true, precision: 2));

        // The one-pixel hole is smaller than minArea 4, so it takes the surrounding label 0.
        VtracerVectorizer.RemoveSpeckles(labels, 5, 5, minArea: 4);
        Assert.All(labels, l => Assert.Equal(0, l));

        using var strip = new SKBitmap(4, 1);
        strip.Pixels = [SKColors.Red, SKColors.Red, SKColors.Blue, new SKColor(200, 0, 0)];
        var (reduced, palette) = VtracerVectorizer.Quantize(strip, new VectorizeOptions { MaxColors = 2 });
        // With two colours allowed, (200,0,0) merges with the pure reds at index 0.
        Assert.Equal(new[] { 0, 0, 1, 0 }, reduced);
        Assert.Equal(2, palette.Count);

        strip.Pixels = [SKColors.Black, new SKColor(120, 120, 120), SKColors.Transparent, new SKColor(20, 20, 20)];
        var (bw, bwPalette) = VtracerVectorizer.Quantize(strip, new VectorizeOptions { Preset = VectorizePresetKind.BlackWhite, BwThreshold = 100 });
        // Black and white at threshold 100: 20 becomes black, 120 is left empty, and transparent
        // stays -1.
        Assert.Equal(new[] { 0, -1, -1, 0 }, bw);
        Assert.Equal(SKColors.Black, Assert.Single(bwPalette));
    }

    [Fact]
    public async Task Cut_contour_grows_the_shape_into_a_magenta_stroke_and_needs_transparency()
    {
        var input = Png("sticker.png", 10, 10, c => Fill(c, SKColors.Black, 3, 3, 4, 4));

        // A 2 px offset pads each side by 2: 10x10 becomes 14x14.
        var result = await DesignToolsPipeline.CreateCutContourAsync(input, 2, _dir);

        Assert.Equal((14, 14), (result.Width, result.Height));
        var svg = File.ReadAllText(result.SvgPath!);
        Assert.Contains("fill=\"none\" stroke=\"#FF00FF\" stroke-width=\"1\" fill-rule=\"evenodd\" id=\"CutContour\"", svg);
        Assert.DoesNotContain("fill=\"#FF00FF\"", svg);
        using var preview = SKBitmap.Decode(result.OutputPath);
        // The shape starts at x = 5 in the padded preview; the cut line runs 2 px outside it.
        Assert.Equal(SKColors.Black, preview.GetPixel(7, 7));
        // The shape spans x 5 to 8 after padding, so x 3 is 2 px outside it, on the cut line.
        Assert.Equal(SKColors.Magenta, preview.GetPixel(3, 7));
        // Outside the cut line the preview background is white.
        Assert.Equal(SKColors.White, preview.GetPixel(0, 7));

        var opaque = Png("opaque.png", 6, 6, c => c.Clear(SKColors.Yellow));
        // An image with no transparent pixels has no outline to follow and is refused.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => DesignToolsPipeline.CreateCutContourAsync(opaque, 2, _dir));
        Assert.Equal("Gambar tidak punya area transparan. Hapus latar dulu (PNG transparan).", ex.Message);
    }

    [Fact]
    public void Quality_is_judged_by_longest_edge_then_recorded_dpi_then_jpeg_compression()
    {
        // Defaults are a 72 dpi PNG of size 0 with dpi metadata present.
        static DesignFileQualityReport Judge(int w, int h, double dpi = 72, bool dpiMissing = false, string format = "PNG", long size = 0)
            => DesignFileQualityAnalyzer.Judge(new DesignFileQualityReport
            {
                PixelWidth = w, PixelHeight = h, DpiX = dpi, DpiY = dpi,
                DpiMetadataMissing = dpiMissing, FormatLabel = format, FileSizeBytes = size, IsImage = true,
            });

        var tiny = Judge(400, 599);
        Assert.Equal(DesignFileVerdict.Bad, tiny.Verdict);
        // The longest edge of 599 is under 600, so the image is Bad with that single reason.
        Assert.Equal("Sisi terpanjang hanya 599 px (minimal 600 px).", Assert.Single(tiny.Reasons));
        // A longest edge of 1199 is only a Warning, even at 300 dpi.
        Assert.Equal(DesignFileVerdict.Warning, Judge(600, 1199, dpi: 300).Verdict);
        Assert.Equal("DPI file 72, rendah untuk cetak.", Assert.Single(Judge(1500, 1000).Reasons));
        // Missing dpi metadata is not counted against the file. A recorded 72 dpi is.
        Assert.Equal(DesignFileVerdict.Good, Judge(1500, 1000, dpiMissing: true).Verdict);
        // At 2400 px the edge alone makes it Good, despite the recorded 72 dpi.
        Assert.Equal(DesignFileVerdict.Good, Judge(2400, 1600).Verdict);

        // The same 1.5 MP image passes at 600 KB but warns at 100 KB as a JPEG.
        var squeezed = Judge(1500, 1000, dpi: 300, format: "JPEG", size: 100_000);
        Assert.Equal(DesignFileVerdict.Warning, squeezed.Verdict);
        Assert.StartsWith("Kompresi JPEG tinggi", Assert.Single(squeezed.Reasons));
        var fine = Judge(1500, 1000, dpi: 300, format: "JPEG", size: 600_000);
        Assert.Equal(DesignFileVerdict.Good, fine.Verdict);
        // Even a Good JPEG gets a tip about transparency.
        Assert.StartsWith("JPEG tidak punya transparansi", Assert.Single(fine.Tips));
        // A small JPEG stays Bad. Compression is judged only after the edge.
        Assert.Equal(DesignFileVerdict.Bad, Judge(500, 500, format: "JPEG", size: 100).Verdict);
    }

    [Fact]
    public void Dpi_is_read_from_png_phys_and_jfif_headers()
    {
        var png = Path.Combine(_dir, "a.png");
        // 11811 px/m × 0.0254 ≈ 300 dpi, which the assertion checks to whole numbers.
        byte[] phys = [0, 0, 0, 9, .."pHYs"u8, 0, 0, 0x2E, 0x23, 0, 0, 0x2E, 0x23, 1, 0, 0, 0, 0]; // 11811 px/m
        // The file holds only the signature and headers with no pixel data, and ReadDpi still
        // returns a value.
        File.WriteAllBytes(png, [0x89, .."PNG"u8, 13, 10, 26, 10, 0, 0, 0, 13, .."IHDR"u8, .. new byte[17], .. phys]);
        var jpg = Path.Combine(_dir, "a.jpg");
        File.WriteAllBytes(jpg, [0xFF, 0xD8, 0xFF, 0xE0, 0, 16, .."JFIF"u8, 0, 1, 1, 2, 0, 118, 0, 118, 0, 0]); // 118 dots/cm

        var (pngX, pngY) = DesignFileQualityAnalyzer.ReadDpi(png, ".png");
        // The extension matches case-insensitively: ".JPG" is read.
        var (jpgX, _) = DesignFileQualityAnalyzer.ReadDpi(jpg, ".JPG");

        Assert.Equal(300, pngX, 0);
        Assert.Equal(pngX, pngY);
        // 118 dots/cm × 2.54 = 299.72 dpi.
        Assert.Equal(118 * 2.54, jpgX, 6);
        // The extension picks the reader. ".webp" gives (0, 0) even over JFIF bytes.
        Assert.Equal((0d, 0d), DesignFileQualityAnalyzer.ReadDpi(jpg, ".webp"));
    }

    [Fact]
    public void Checking_files_before_upload_reports_each_and_headlines_the_worst()
    {
        // Half the canvas stays transparent, so HasAlpha is true. The encoded PNG records no dpi,
        // so 72 is reported.
        var png = Png("logo.png", 700, 300, c => Fill(c, SKColors.Navy, 0, 0, 350, 300));
        var svg = Path.Combine(_dir, "logo.svg");
        File.WriteAllText(svg, "<svg xmlns=\"http://www.w3.org/2000/svg\"/>");

        var batch = DesignFileQualityAnalyzer.AnalyzeMany([png, svg, Path.Combine(_dir, "hilang.png")]);

        var raster = batch.Reports[0];
        Assert.Equal((700, 300, true), (raster.PixelWidth, raster.PixelHeight, raster.HasAlpha));
        Assert.True(raster.DpiMetadataMissing);
        Assert.Equal(72, raster.DpiX);
        // A 700 px longest edge falls in the warning band between 600 and 1200.
        Assert.Equal(DesignFileVerdict.Warning, raster.Verdict);
        Assert.Equal((true, DesignFileVerdict.Good), (batch.Reports[1].IsVector, batch.Reports[1].Verdict));
        // A missing file gets a report instead of throwing, and it counts as Bad.
        Assert.Equal("File tidak ditemukan.", batch.Reports[2].Summary);
        Assert.Equal(DesignFileVerdict.Bad, batch.WorstVerdict);
        // Only Bad files are counted in the headline: 1 of 3.
        Assert.Equal("1 dari 3 file berisiko pecah saat dicetak. Minta file yang lebih besar bila bisa.", batch.Headline);
    }

    [Fact]
    public async Task Designer_work_on_an_spk_is_opened_accepted_and_completed()
    {
        using var server = new FakeServer()
            .Reply(200, """{"spk":{"id":31,"spk_number":"SPK-031","invoice":"INV-0031","customer":"Toko Maju"},"jobs":[{"id":502,"name":"Logo dada","division":"dtf","quantity":24,"can_upload":true}],"actions":{"can_accept":true}}""")
            .Reply(200, """{"spk":{"id":31},"jobs":[{"id":502,"designer_accepted_at":"2026-12-10T09:00:00+07:00"}],"actions":{"can_complete":true}}""")
            .Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        var work = await api.GetDesignerWorkAsync(31);
        Assert.Equal(("GET", "/api/native/v1/designer/spk/31"), (server.Last.Method, server.Last.Path));
        Assert.Equal(("SPK-031", "Toko Maju"), (work.Spk.SpkNumber, work.Spk.Customer));
        var job = Assert.Single(work.Jobs);
        Assert.True(job.CanUpload);
        // designer_accepted_at is absent from the reply, so it reads as null.
        Assert.Null(job.DesignerAcceptedAt);
        Assert.True(work.Actions.CanAccept);

        var accepted = await api.AcceptDesignerSpkAsync(31);
        Assert.Equal(("POST", "/api/native/v1/designer/spk/31/accept"), (server.Last.Method, server.Last.Path));
        // Accept posts with no body at all.
        Assert.Equal(string.Empty, server.Last.Body);
        Assert.NotNull(Assert.Single(accepted.Jobs).DesignerAcceptedAt);
        Assert.True(accepted.Actions.CanComplete);

        await api.CompleteDesignerSpkAsync(31, null);
        Assert.Equal(("POST", "/api/native/v1/designer/spk/31/complete"), (server.Last.Method, server.Last.Path));
        // A null instructions value is still sent explicitly as null.
        Assert.Equal("""{"instructions":null}""", server.Last.Body);
    }
}
