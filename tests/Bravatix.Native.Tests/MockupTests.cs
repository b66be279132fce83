/*
 * Checks the mockup editor's layout math and the two API calls that save a mockup. TextArcLayout
 * turns a curve strength and mode into letter spacing, a sweep angle, a radius and rise, and an
 * expected chord. GarmentMockup2D maps size text to a size code, and a size with a sleeve style to
 * a garment extent in centimetres. SpkDesignPlacement keeps its X and Y scale together or apart
 * depending on the proportion lock. The API tests queue FakeServer replies and check the
 * studio-mark PATCH body and the canvas image upload, including how an empty or refused answer
 * becomes an exception.
 */
using System.Net.Http;
using System.Text.Json;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

/// <summary>The mockup editor: text-arc math, garment geometry, placement scaling and the calls that save the mockup.</summary>
public class MockupTests
{
    [Fact]
    public void Letter_spacing_follows_the_curve_unless_set_and_is_clamped()
    {
        // With no explicit spacing the result is 0.3 em per unit of curve, so 0.5 gives 0.15 and 0
        // gives 0.
        Assert.Equal(0.0, TextArcLayout.ResolveTrackEm(null, 0));
        Assert.Equal(0.15, TextArcLayout.ResolveTrackEm(null, 0.5), 9);
        // NaN counts as unset and falls back to the curve.
        Assert.Equal(0.15, TextArcLayout.ResolveTrackEm(double.NaN, 0.5), 9);
        // An explicit value takes precedence over the curve.
        Assert.Equal(0.3, TextArcLayout.ResolveTrackEm(0.3, 1));
        // Explicit values are clamped to the range -0.2 to 1.5.
        Assert.Equal(1.5, TextArcLayout.ResolveTrackEm(4, 0.5));
        Assert.Equal(-0.2, TextArcLayout.ResolveTrackEm(-1, 0.5));
    }

    [Fact]
    public void Arc_and_circle_sweeps_give_a_radius_and_chord_that_fit_the_text_length()
    {
        // Arc: full strength bends 120 degrees; a flat text still gets a tiny sweep; an unknown mode is an arc.
        Assert.Equal(2 * Math.PI / 3, TextArcLayout.ArcSweepRadians(1, "arc"), 9);
        // Strength above 1 is clamped to 1, and the mode is trimmed and matched regardless of
        // case.
        Assert.Equal(2 * Math.PI / 3, TextArcLayout.ArcSweepRadians(3, " ARC "), 9);
        // Zero strength still sweeps 0.02 radians, so length divided by sweep never divides by
        // zero.
        Assert.Equal(0.02, TextArcLayout.ArcSweepRadians(0, "arc"), 9);
        Assert.Equal(Math.PI / 3, TextArcLayout.ArcSweepRadians(0.5, "wave"), 9);

        // Radius is length over sweep: 300 / (2π/3) ≈ 143.2.
        var (radius, rise) = TextArcLayout.ArcRadiusAndRise(300, 1, "arc");
        Assert.Equal(300 / (2 * Math.PI / 3), radius, 6);
        // A rise of half the radius equals r(1 - cos 60°), where 60° is half of the 120° sweep.
        Assert.Equal(radius * 0.5, rise, 6);
        // Chord = 2r·sin(sweep/2) ≈ 248.1.
        Assert.Equal(2 * radius * Math.Sin(Math.PI / 3), TextArcLayout.EstimateArcChord(300, 1, "arc"), 6);
        // Two units of text would give a chord of about 1.65, yet 8 is expected, so short chords
        // are raised to 8.
        Assert.Equal(8.0, TextArcLayout.EstimateArcChord(2, 1, "arc"));

        // Circle: almost a full turn; the rise stops at the radius and the chord at the diameter.
        var sweep = TextArcLayout.ArcSweepRadians(1, "circle");
        Assert.Equal(2 * Math.PI * 0.92, sweep, 9);
        var (cRadius, cRise) = TextArcLayout.ArcRadiusAndRise(600, 1, "circle");
        Assert.Equal(600 / sweep, cRadius, 6);
        Assert.Equal(cRadius, cRise, 6);
        // 600/π ≈ 191 is the diameter of a circle with circumference 600, less than twice cRadius
        // (about 207.6).
        Assert.Equal(600 / Math.PI, TextArcLayout.EstimateArcChord(600, 1, "circle"), 6);
    }

    [Fact]
    public void Garment_sizes_resolve_from_aliases_and_free_text()
    {
        Assert.Equal("XXL", GarmentMockup2D.ResolveSize("2xl").Code);
        Assert.Equal("3XL", GarmentMockup2D.ResolveSize(" XXXL ").Code);
        Assert.Equal("4XL", GarmentMockup2D.ResolveSize("4L").Code);
        // Null and sizes with no match, such as XS, fall back to L.
        Assert.Equal("L", GarmentMockup2D.ResolveSize(null).Code);
        Assert.Equal("L", GarmentMockup2D.ResolveSize("XS").Code);

        // Longest token first, whole words only.
        Assert.Equal("XL", GarmentMockup2D.MatchSizeCode("Order - Mock Up Kaos XL.png"));
        Assert.Equal("XXL", GarmentMockup2D.MatchSizeCode("Kaos Polo 2XL pendek"));
        // xxxxl is matched regardless of case and maps to 4XL.
        Assert.Equal("4XL", GarmentMockup2D.MatchSizeCode("kemeja xxxxl"));
        // A colon right after M still counts as a word end.
        Assert.Equal("M", GarmentMockup2D.MatchSizeCode("Kaos Lengan Panjang M: 12 pcs"));
        Assert.Null(GarmentMockup2D.MatchSizeCode("Kaos Lengan Panjang Hitam"));
    }

    [Fact]
    public void Garment_extent_grows_with_the_sleeve_and_labels_parse_back()
    {
        var l = GarmentMockup2D.ResolveSize("L");

        var (longW, longH) = GarmentMockup2D.GarmentExtentCm(l, GarmentMockup2D.SleeveStyle.Long);
        var (shortW, shortH) = GarmentMockup2D.GarmentExtentCm(l, GarmentMockup2D.SleeveStyle.Short);

        // Width is chest plus chest × sleeve factor × 1.1. Long sleeves (0.72) give 53.5 + 42.37 =
        // 95.87, short sleeves (0.28) give 53.5 + 16.48 = 69.98.
        Assert.Equal(53.5 + 53.5 * 0.72 * 1.1, longW, 6);
        Assert.Equal(53.5 + 53.5 * 0.28 * 1.1, shortW, 6);
        // Height is 80 for L and does not depend on the sleeve.
        Assert.Equal(80, longH);
        Assert.Equal(longH, shortH);

        // Every enum member must have a label that parses back to it.
        foreach (var s in Enum.GetValues<GarmentMockup2D.SleeveStyle>())
            Assert.Equal(s, GarmentMockup2D.ParseSleeve(GarmentMockup2D.SleeveLabel(s)));
        foreach (var v in Enum.GetValues<GarmentMockup2D.ViewMode>())
            Assert.Equal(v, GarmentMockup2D.ParseView(GarmentMockup2D.ViewLabel(v)));
    }

    [Fact]
    public void Placement_scale_follows_the_proportion_lock()
    {
        var p = new SpkDesignPlacement { Scale = 100 };
        // Only Scale is set, and the lock defaults to on.
        Assert.True(p.IsAspectLocked);

        // With the lock on, setting X moves Scale, X and Y together.
        p.SetScaleX(120, p.IsAspectLocked);
        Assert.Equal((120.0, 120.0, 120.0), (p.Scale, p.EffectiveScaleX, p.EffectiveScaleY));

        p.SetAspectLocked(false);
        // With the lock off, setting Y changes only Y, while Scale keeps tracking X.
        p.SetScaleY(80, p.IsAspectLocked);
        Assert.Equal((120.0, 120.0, 80.0), (p.Scale, p.EffectiveScaleX, p.EffectiveScaleY));

        p.SetScaleX(150, p.IsAspectLocked);
        Assert.Equal((150.0, 150.0, 80.0), (p.Scale, p.EffectiveScaleX, p.EffectiveScaleY));

        p.SetAspectLocked(true);
        // Relocking and setting Y pulls all three to 60, dropping the earlier 150/80 split.
        p.SetScaleY(60, p.IsAspectLocked);
        Assert.Equal((60.0, 60.0, 60.0), (p.Scale, p.EffectiveScaleX, p.EffectiveScaleY));

        // IsAspectLocked reports the ProportionalLock value set in the initializer.
        var unlocked = new SpkDesignPlacement { Scale = 100, ProportionalLock = false };
        unlocked.SetScaleX(150, unlocked.IsAspectLocked);
        Assert.Equal((150.0, 100.0), (unlocked.EffectiveScaleX, unlocked.EffectiveScaleY));
    }

    [Fact]
    public async Task Saving_the_nama_style_patches_the_job_and_reads_the_spk()
    {
        using var server = new FakeServer()
            .Reply(200, """{"spk":{"id":31,"jobs":[{"id":502,"studio_jasa_mark":"nama","nama_preview_color":"#FFD700"}]}}""")
            .Reply(200, "{}");
        var api = new NativeApiClient(server.Url);
        // Two preview lines, the first with the font Anton, later sent as the lines array.
        var lines = new List<NamaPreviewLine> { NamaPreviewLine.FromText("Budi", "Anton"), NamaPreviewLine.FromText("10") };

        var spk = await api.UpdateSpkStudioJasaMarkAsync(31, 502, "nama", "#FFD700", "Anton", "Budi", "10",
            true, false, "center", lines, "iVBORw0KGgo=");

        Assert.Equal("PATCH", server.Last.Method);
        Assert.Equal("/api/native/v1/spk/31/jobs/502/studio-mark", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            var root = body.RootElement;
            Assert.Equal("nama", root.GetProperty("mark").GetString());
            Assert.Equal("#FFD700", root.GetProperty("color").GetString());
            Assert.Equal("10", root.GetProperty("subtitle").GetString());
            Assert.True(root.GetProperty("bold").GetBoolean());
            Assert.Equal("iVBORw0KGgo=", root.GetProperty("png_base64").GetString());
            Assert.Equal("Anton", root.GetProperty("lines")[0].GetProperty("font").GetString());
            Assert.Equal(2, root.GetProperty("lines").GetArrayLength());
        }
        Assert.Equal("#FFD700", spk.Jobs[0].NamaPreviewColor);

        // A plain mark without lines sends no lines; an answer without the SPK is an error.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => api.UpdateSpkStudioJasaMarkAsync(31, 502, "logo"));
        Assert.False(JsonDocument.Parse(server.Last.Body).RootElement.TryGetProperty("lines", out _));
        Assert.Equal("Respons studio-mark kosong.", ex.Message);
    }

    [Fact]
    public async Task Uploading_a_canvas_image_sends_the_file_and_reads_its_url()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bx-canvas-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "logo-sekolah.png");
        await File.WriteAllTextAsync(file, "PNGDATA");
        using var server = new FakeServer()
            .Reply(201, """{"url":"/storage/spk/31/canvas/logo-sekolah.png","name":"logo-sekolah.png"}""")
            .Reply(413, """{"message":"File terlalu besar."}""");
        var api = new NativeApiClient(server.Url);

        // The stored url and file name come back as a tuple.
        var (url, name) = await api.UploadCanvasImageAsync(31, file);

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/spk/31/canvas-images", server.Last.Path);
        Assert.StartsWith("multipart/form-data", server.Last.ContentType);
        // These substring checks expect the name and filename values to be unquoted in the part
        // header.
        Assert.Contains("name=file", server.Last.Body);
        Assert.Contains("filename=logo-sekolah.png", server.Last.Body);
        Assert.Contains("PNGDATA", server.Last.Body);
        Assert.Equal("/storage/spk/31/canvas/logo-sekolah.png", url);
        Assert.Equal("logo-sekolah.png", name);

        // A 413 with a message raises that message.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.UploadCanvasImageAsync(31, file));
        Assert.Equal("File terlalu besar.", ex.Message);
        Directory.Delete(dir, true);
    }
}
