/*
 * Computes where each piece of text goes along a circular arc or along a path sampled from Bezier
 * control points, and returns a centre point and a rotation angle for each piece so a WPF render
 * pass can draw them with DrawGlyphs. LayoutOnArc splits the text into text elements and measures
 * each one with FormattedText. It turns curve strength into a sweep angle, derives a radius from
 * the total run length, and places each element at the angle matching where its midpoint falls in
 * the run. LayoutOnBezier turns the control points into a polyline with SamplePath and builds
 * cumulative lengths for it. It centres the run along that polyline and reads a position and
 * tangent at each element's midpoint. Both layouts use the same width rules and the same
 * letter-gap resolution, and GlyphPose X/Y are centres that DrawGlyphs converts back into top-left
 * text origins.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Bravatix.Native.Services;

/// <summary>
/// Memecah teks per karakter dan menempatkannya di sepanjang arc lingkaran
/// (busur) atau kurva bezier kubik.
/// <para>
/// Semua hitungan geometri: menghasilkan posisi (X, Y) + sudut rotasi per
/// karakter — tanpa memanggil DrawText secara langsung, sehingga lapisan
/// rendering dapat memakai output ini.
/// </para>
/// </summary>
public static class TextArcLayout
{
    /// <summary>
    /// Resolve letter-spacing em dari input pengguna.
    /// Null → default berdasarkan strength;
    /// angka → langsung diclamp ke [-0.2, 1.5].
    /// </summary>
    public static double ResolveTrackEm(double? letterSpacing, double strength)
    {
        // NaN is handled like null, so it falls through to the strength-based default.
        if (letterSpacing.HasValue && !double.IsNaN(letterSpacing.Value))
        {
            return Math.Clamp(letterSpacing.Value, -0.2, 1.5);
        }

        // Default tracking grows with strength, so strength 0.5 gives 0.05 + 0.1 = 0.15 em. Below
        // 0.01 the layout counts as straight and gets no tracking.
        return strength >= 0.01 ? 0.05 + 0.2 * strength : 0.0;
    }

    /// <summary>
    /// Sudut busur dalam radian berdasarkan <paramref name="strength"/> dan
    /// <paramref name="curveMode"/> "arc" atau "circle".
    /// </summary>
    public static double ArcSweepRadians(double strength, string curveMode)
    {
        // A null mode means "arc", and the comparison ignores case and surrounding spaces. Any
        // value other than "circle" takes the arc branch.
        var mode = (curveMode ?? "arc").Trim().ToLowerInvariant();
        // The arc sweep is s × 2π/3 with a floor of 0.02 rad, so strength 0.5 gives about 1.047
        // rad (60°).
        var s = Math.Clamp(strength, 0.0, 1.0);
        // Circle mode clamps strength to at least 0.05 instead of using s. Even strength 0
        // therefore sweeps 0.05 × 2π × 0.92 ≈ 0.289 rad.
        if (mode == "circle")
        {
            // max 5.78 rad untuk strength=1 (≈ 331°)
            return Math.Max(0.05, Math.Clamp(strength, 0.05, 1.0) * (Math.PI * 2 * 0.92));
        }
        // arc — max 2.094 rad untuk strength=1 (120°)
        return Math.Max(0.02, s * (Math.PI * 2 / 3));
    }

    /// <summary>
    /// Radius dan rise busur berdasarkan panjang teks total.
    /// Mengembalikan (radius, rise).
    /// </summary>
    public static (double Radius, double Rise) ArcRadiusAndRise(
        double arcLen, double strength, string curveMode)
    {
        // The radius is chosen so the circular segment's length equals the run length, with a
        // floor of 1. Rise is the sagitta r(1 − cos(sweep/2)), with sweep capped at π. Example:
        // arcLen 300 at arc strength 0.5 gives sweep 1.047, radius ≈ 286.5 and rise ≈ 286.5 ×
        // 0.134 ≈ 38.4.
        var sweep = ArcSweepRadians(strength, curveMode);
        var radius = Math.Max(1.0, arcLen / sweep);
        var rise = radius * (1 - Math.Cos(Math.Min(sweep, Math.PI) / 2));
        return (radius, rise);
    }

    /// <summary>
    /// Seberapa lebar kisaran X horizontal yang dibutuhkan busur.
    /// </summary>
    public static double EstimateArcChord(double arcLen, double strength, string curveMode)
    {
        var sweep = ArcSweepRadians(strength, curveMode);
        // A sweep of 1.5π or more only happens in circle mode at strength ≥ about 0.815. In that
        // case the width is arcLen/π, the diameter of a circle whose full circumference is arcLen.
        if (sweep >= Math.PI * 1.5)
            return Math.Max(8.0, arcLen / Math.PI);

        var half = sweep / 2;
        // Below π the chord is 2r·sin(half) = arcLen·sin(half)/half. From π up it switches to
        // arcLen/half, the diameter 2r. Example: arcLen 300 with half 0.5236 gives 300 × 0.955 ≈
        // 286.5.
        var factor = half >= Math.PI / 2 ? 1.0 / half : Math.Sin(half) / half;
        return Math.Max(8.0, arcLen * factor);
    }

    // ── Layout API ─────────────────────────────────

    /// <summary>
    /// Posisi satu grapheme setelah layout.
    /// </summary>
    public readonly record struct GlyphPose(
        FormattedText Ft,
        string Text,
        double Width,
        double X,
        double Y,
        double RotDeg);

    /// <summary>
    /// Hasil layout teks melengkung. Tidak menyimpan drawing context;
    /// pemanggil memakai <see cref="DrawGlyphs"/> atau downstream-nya sendiri.
    /// </summary>
    public readonly record struct LayoutResult(
        IReadOnlyList<GlyphPose> Glyphs,
        double ChordWidth,
        double BandHeight,
        double Rise,
        Point[] GuidePoints);

    /// <summary>
    /// Layout teks di sepanjang busur lingkaran dengan kelengkungan
    /// <paramref name="curve"/> (-100..100).
    /// </summary>
    public static LayoutResult LayoutOnArc(
        string text,
        Typeface typeface,
        double em,
        Brush brush,
        double curve,
        string curveMode,
        double? letterSpacing,
        double pathOffsetEm,
        string align,
        double availableWidth)
    {
        // All measuring uses the fixed id-ID culture, whatever the current UI culture is.
        var culture = System.Globalization.CultureInfo.GetCultureInfo("id-ID");

        var curveFrac = Math.Clamp(curve, -100, 100);
        var strength = Math.Abs(curveFrac) / 100.0;
        var isCurved = strength >= 0.01;
        var trackEm = ResolveTrackEm(letterSpacing, strength);
        var letterGap = em * trackEm;
        var pOff = em * pathOffsetEm;
        // Sign picks the bend direction: 1 bends upward (crown at the top) and −1 sags downward. A
        // curve of exactly 0 counts as positive.
        var sign = (double)(curveFrac >= 0 ? 1 : -1);

        var graphemes = new List<(FormattedText Ft, double Width)>();
        double totalWidth = 0;
        double maxH = 0;

        // Empty or null text is replaced by one space, so measurement and band height are never
        // zero.
        var text2 = string.IsNullOrEmpty(text) ? " " : text;

        // The straight case emits the whole string as one unrotated FormattedText. Letter spacing
        // is not applied here.
        if (!isCurved)
        {
            var ft = new FormattedText(
                text2, culture, FlowDirection.LeftToRight,
                typeface, em, brush, pixelsPerDip: 1.0);
            graphemes.Add((ft, ft.WidthIncludingTrailingWhitespace));
            totalWidth = ft.WidthIncludingTrailingWhitespace;
            maxH = Math.Max(ft.Height, em);
            var glyphList = new List<GlyphPose>();
            var align2 = align.ToLowerInvariant();
            // Any align value other than "left" or "right" centres the text. startX is floored at
            // 0, so text wider than availableWidth overflows to the right.
            double startX = align2 switch
            {
                "left" => 0.0,
                "right" => Math.Max(0, availableWidth - totalWidth),
                _ => Math.Max(0, (availableWidth - totalWidth) / 2.0)
            };
            // X/Y is the text's centre, matching how DrawGlyphs subtracts half the width and half
            // the line height.
            glyphList.Add(new GlyphPose(ft, text2, totalWidth, startX + totalWidth / 2, maxH / 2, 0));
            // The three guide points lie on a horizontal line at 85% of the band height: start,
            // middle and end.
            return new LayoutResult(glyphList,
                totalWidth, maxH, 0,
                new[] {
                    new Point(startX, maxH * 0.85),
                    new Point(startX + totalWidth / 2, maxH * 0.85),
                    new Point(startX + totalWidth, maxH * 0.85),
                });
        }

        // Each text element gets its own FormattedText and later its own angle.
        foreach (var c in SplitGraphemes(text2))
        {
            var ft = new FormattedText(
                c, culture, FlowDirection.LeftToRight,
                typeface, em, brush, pixelsPerDip: 1.0);
            // Spaces get at least 0.28 em. Other elements get at least 0.22 em plus 0.03 em
            // padding. Example at em 40: an element measuring 9 becomes max(9, 8.8) + 1.2 = 10.2.
            var w = c == " "
                ? Math.Max(em * 0.28, ft.WidthIncludingTrailingWhitespace)
                : Math.Max(Math.Max(ft.Width, ft.WidthIncludingTrailingWhitespace), em * 0.22) + em * 0.03;
            graphemes.Add((ft, w));
            totalWidth += w;
            maxH = Math.Max(maxH, ft.Height);
        }
        maxH = Math.Max(maxH, em);

        // Linear arc-length pass
        var linearLen = graphemes.Count <= 1
            ? totalWidth
            : totalWidth + letterGap * (graphemes.Count - 1);
        // linearLen adds one letterGap between each pair of elements, e.g. five 30-wide elements
        // with gap 6 give 150 + 24 = 174. Chord, radius and sweep all come from this length and
        // strength, so the run exactly fills the sweep.
        var chartWidth = EstimateArcChord(linearLen, strength, curveMode);
        var (radius, rise) = ArcRadiusAndRise(linearLen, strength, curveMode);
        var sweep = ArcSweepRadians(strength, curveMode);
        var half = sweep / 2;
        var align3 = align.ToLowerInvariant();
        // Alignment positions the arc's chord width inside availableWidth, not the raw text width.
        double xOff = align3 switch
        {
            "left" => 0.0,
            "right" => Math.Max(0, availableWidth - chartWidth),
            _ => Math.Max(0, (availableWidth - chartWidth) / 2.0)
        };
        var cx = xOff + chartWidth / 2;
        // yEnds is the screen Y of both arc endpoints. When bending upward, the endpoints sit rise
        // lower so the crown lands near 0.55·maxH. When bending downward, the endpoints sit at
        // 0.55·maxH and the middle drops below them.
        var yEnds = sign >= 0 ? rise + maxH * 0.55 : maxH * 0.55;

        // GuideAt maps a 0..1 position onto the same circle with the same formulas used for the
        // glyphs.
        Point GuideAt(double tNorm)
        {
            var theta = -half + Math.Clamp(tNorm, 0.0, 1.0) * sweep;
            var gxL = cx + radius * Math.Sin(theta);
            var gyL = sign >= 0
                ? yEnds - radius * (Math.Cos(theta) - Math.Cos(half))
                : yEnds + radius * (Math.Cos(theta) - Math.Cos(half));
            return new Point(gxL, gyL);
        }

        // Second pass: letakkan tiap grapheme di posisi x relatif pusat arc.
        var glyphOut = new List<GlyphPose>();
        // acc is the distance from the start of the run to the current element's leading edge,
        // gaps included.
        var acc = 0.0;
        for (var i = 0; i < graphemes.Count; i++)
        {
            var (ft, w) = graphemes[i];
            // The element's midpoint becomes a fraction of the run, guarded against division by
            // zero. Example: the first of the five elements above gives 15/174 ≈ 0.086, so theta =
            // −half + 0.086·sweep.
            var mid = Math.Clamp((acc + w / 2) / Math.Max(1e-6, linearLen), 0.0, 1.0);
            var theta = -half + mid * sweep;
            var gx = cx + radius * Math.Sin(theta);
            var gy = sign >= 0
                ? yEnds - radius * (Math.Cos(theta) - Math.Cos(half))
                : yEnds + radius * (Math.Cos(theta) - Math.Cos(half));

            // Offset sepanjang normal ke sumbu (arah tangen ± 90°)
            var nx = Math.Sin(theta);
            // The normal points away from the circle's centre in both bend directions. A positive
            // pathOffsetEm therefore pushes glyphs outward, and a negative one pulls them inward.
            var ny = sign >= 0 ? -Math.Cos(theta) : Math.Cos(theta);
            gx += nx * pOff;
            gy += ny * pOff;

            // Rotation is theta in degrees, mirrored for a downward bend and clamped to ±45°.
            // Example: theta −0.5 rad gives −28.6°. Near the ends of large circle sweeps, glyphs
            // tilt less than the true tangent.
            var rotDeg = Math.Clamp(theta * (180 / Math.PI) * (sign >= 0 ? 1 : -1), -45, 45);

            glyphOut.Add(new GlyphPose(ft, ft.Text, w, gx, gy, rotDeg));
            // The gap is added only between elements, matching how linearLen was counted.
            acc += w + (i < graphemes.Count - 1 ? letterGap : 0);
        }

        // The band height covers the tallest element, the arc rise and the absolute path offset.
        var totalBandH = maxH + rise + Math.Abs(pOff);
        return new LayoutResult(glyphOut,
            chartWidth, totalBandH, rise,
            new[] { GuideAt(0.0), GuideAt(0.5), GuideAt(1.0) });
    }

    // ── Bezier ─────────────────────────────────────

    /// <summary>
    /// Layout teks di sepanjang kurva bezier kubik berdasarkan
    /// <paramref name="controlPoints"/>.
    /// </summary>
    public static LayoutResult LayoutOnBezier(
        string text,
        Typeface typeface,
        double em,
        Brush brush,
        IReadOnlyList<Point> controlPoints,
        double? letterSpacing,
        double pathOffsetEm)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("id-ID");

        // With no explicit spacing, tracking is computed as if strength were 0.5, giving 0.15 em.
        var trackEm = ResolveTrackEm(letterSpacing, 0.5);
        var letterGap = em * trackEm;
        var pOff = em * pathOffsetEm;

        // Fewer than two samples (null, empty or a single control point) falls back to a straight,
        // centred arc layout in a 400-wide area.
        var samples = SamplePath(controlPoints);
        if (samples.Count < 2)
            return LayoutOnArc(text, typeface, em, brush,
                0, "arc", letterSpacing, pathOffsetEm, "center", 400.0);

        // Arc-length parametrisation
        var lengths = new double[samples.Count];
        // lengths[k] is the cumulative polyline distance from the first sample to sample k.
        lengths[0] = 0;
        for (int w = 1; w < samples.Count; w++)
        {
            var dx = samples[w].X - samples[w - 1].X;
            var dy = samples[w].Y - samples[w - 1].Y;
            lengths[w] = lengths[w - 1] + Math.Sqrt(dx * dx + dy * dy);
        }
        var totalLen = Math.Max(1e-6, lengths[^1]);

        // Measure glyphs
        var text2 = string.IsNullOrEmpty(text) ? " " : text;
        var graphemes = new List<(FormattedText Ft, double Width)>();
        double totalWidth = 0;
        // Here maxH starts at em rather than being raised to em after measuring.
        double maxH = em;
        foreach (var c in SplitGraphemes(text2))
        {
            var ft = new FormattedText(
                c, culture, FlowDirection.LeftToRight,
                typeface, em, brush, pixelsPerDip: 1.0);
            var w = c == " "
                ? Math.Max(em * 0.28, ft.WidthIncludingTrailingWhitespace)
                : Math.Max(Math.Max(ft.Width, ft.WidthIncludingTrailingWhitespace), em * 0.22) + em * 0.03;
            graphemes.Add((ft, w));
            totalWidth += w;
            maxH = Math.Max(maxH, ft.Height);
        }
        // startArc centres the run on the path. If the text is longer than the path, startArc goes
        // negative and SampleAtArcLength extrapolates past both ends.
        var linearLen = graphemes.Count <= 1 ? totalWidth : totalWidth + letterGap * (graphemes.Count - 1);

        // Center text along normalised arc-length
        var startArc = (totalLen - linearLen) / 2.0;

        // Deteksi path yang hampir lurus horizontal
        var isNearlyStraightHorizontal =
            Math.Abs(samples[^1].Y - samples[0].Y)
            <= Math.Max(2.0, Math.Abs(samples[^1].X - samples[0].X) * 0.04);
        // The path counts as nearly straight only if the endpoint Y difference is within max(2, 4%
        // of the horizontal span) and every control point lies within max(3, 5%) of the first
        // sample's Y. With a 400-wide span those limits are 16 and 20.
        foreach (var p in controlPoints)
        {
            if (Math.Abs(p.Y - samples[0].Y)
                > Math.Max(3.0, Math.Abs(samples[^1].X - samples[0].X) * 0.05))
            {
                isNearlyStraightHorizontal = false;
                break;
            }
        }

        var glyphOut = new List<GlyphPose>();
        double acc = 0;
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        for (var i = 0; i < graphemes.Count; i++)
        {
            var (ft, w) = graphemes[i];
            // Position and tangent are taken at the element's midpoint along the path.
            var (gx, gy, tx, ty) = SampleAtArcLength(startArc + acc + w / 2.0);

            // Normal dari arah tangen
            var nx = -ty;
            // The normal is the tangent turned 90°: a rightward tangent (1,0) gives (0,1), so a
            // positive offset moves text down on screen.
            var ny = tx;

            // Offset teks dari path sepanjang normal
            var ox = gx + nx * pOff;
            var oy = gy + ny * pOff;

            // Rotasi dari arah tangen
            var rotDeg = isNearlyStraightHorizontal
                ? 0.0
                : Math.Atan2(ty, tx) * (180 / Math.PI);
            // Rotasi yang sangat kecil dibulatkan ke nol
            if (Math.Abs(rotDeg) < 2.5) rotDeg = 0;

            // rotDeg is the tangent's angle, forced to 0 on nearly straight paths and snapped to 0
            // when under 2.5°.
            glyphOut.Add(new GlyphPose(ft, ft.Text, w, ox, oy, rotDeg));
            // The bounding box is padded by a full width and a full maxH on each side of every
            // centre, so it encloses any rotation.
            minX = Math.Min(minX, ox - w);
            maxX = Math.Max(maxX, ox + w);
            minY = Math.Min(minY, oy - maxH);
            maxY = Math.Max(maxY, oy + maxH);
            acc += w + (i < graphemes.Count - 1 ? letterGap : 0);
        }

        var headW = Math.Max(8.0, maxX - minX);
        var headH = Math.Max(maxH, maxY - minY);
        Point[] guides;
        // With three or more control points, the guides are the first, middle and last control
        // points, e.g. indices 0, 3 and 6 of seven. Otherwise they come from the samples.
        if (controlPoints.Count < 3)
        {
            guides = new[] { samples[0], samples[samples.Count / 2], samples[^1] };
        }
        else
        {
            guides = new[] { controlPoints[0], controlPoints[controlPoints.Count / 2], controlPoints[^1] };
        }

        // Rise is always 0 for path layout.
        return new LayoutResult(glyphOut,
            headW, headH, 0, guides);

        // ── SampleAtArcLength dengan tangen ─────────────────────────

        (double Tx, double Ty) TangentBetween(int i0, int i1)
        {
            var tdx = samples[i1].X - samples[i0].X;
            var tdy = samples[i1].Y - samples[i0].Y;
            // The length is floored at 1e-9, so coincident samples yield a (0,0) tangent instead
            // of NaN.
            var m = Math.Max(1e-9, Math.Sqrt(tdx * tdx + tdy * tdy));
            return (tdx / m, tdy / m);
        }

        (double X, double Y, double Tx, double Ty) SampleAtArcLength(double s)
        {
            // Distances before the start extend backward along the first segment's direction.
            if (s <= 0)
            {
                var (startTx, startTy) = TangentBetween(0, Math.Min(1, samples.Count - 1));
                return (samples[0].X + startTx * s, samples[0].Y + startTy * s, startTx, startTy);
            }

            // Distances past the end continue along the last segment's direction by the overshoot.
            if (s >= totalLen)
            {
                var (endTx, endTy) = TangentBetween(Math.Max(0, samples.Count - 2), samples.Count - 1);
                var end = samples[^1];
                var over = s - totalLen;
                return (end.X + endTx * over, end.Y + endTy * over, endTx, endTy);
            }

            // A linear scan finds the first sample whose cumulative length reaches s, then
            // interpolates within that segment.
            for (var k = 1; k < samples.Count; k++)
            {
                if (lengths[k] < s)
                    continue;

                var segLen = lengths[k] - lengths[k - 1];
                // A zero-length segment returns its start point.
                var t2 = segLen < 1e-9 ? 0.0 : (s - lengths[k - 1]) / segLen;
                var prev = samples[k - 1];
                var next = samples[k];
                var (segTx, segTy) = TangentBetween(k - 1, k);
                return (prev.X + (next.X - prev.X) * t2, prev.Y + (next.Y - prev.Y) * t2, segTx, segTy);
            }

            // If the scan finds nothing, the last sample and its tangent are returned.
            var (lastTx, lastTy) = TangentBetween(Math.Max(0, samples.Count - 2), samples.Count - 1);
            return (samples[^1].X, samples[^1].Y, lastTx, lastTy);
        }
    }

    // ── Sampling path ──────────────────────────────

    /// <summary>
    /// Sample path bezier kubik secara uniform per
    /// <paramref name="samplesPerSeg"/> segmen.
    /// </summary>
    public static List<Point> SamplePath(IReadOnlyList<Point> pts, int samplesPerSeg = 64)
    {
        var list = new List<Point>();
        // Null or empty input gives an empty list.
        if (pts == null || pts.Count == 0)
            return list;
        if (pts.Count == 1)
        {
            list.Add(pts[0]);
            return list;
        }
        // Two points give a straight line of samplesPerSeg + 1 evenly spaced points, 65 by
        // default.
        if (pts.Count == 2)
        {
            for (int i = 0; i <= samplesPerSeg; i++)
            {
                double t = (double)i / samplesPerSeg;
                list.Add(new Point(
                    pts[0].X + (pts[1].X - pts[0].X) * t,
                    pts[0].Y + (pts[1].Y - pts[0].Y) * t));
            }
            return list;
        }
        // Exactly three points are treated as one quadratic curve.
        if (pts.Count == 3)
        {
            for (int i = 0; i <= samplesPerSeg; i++)
            {
                double t = (double)i / samplesPerSeg;
                list.Add(Quad(pts[0], pts[1], pts[2], t));
            }
            return list;
        }
        // Four or more points are read as cubic segments that share endpoints (0–3, 3–6, …). Each
        // segment after the first skips t = 0, so seven points give 65 + 64 = 129 samples.
        for (int seg = 0; seg + 3 < pts.Count; seg += 3)
        {
            var a = pts[seg]; var b = pts[seg + 1]; var c = pts[seg + 2]; var d = pts[seg + 3];
            for (int i = seg == 0 ? 0 : 1; i <= samplesPerSeg; i++)
            {
                double t = (double)i / samplesPerSeg;
                list.Add(Cubic(a, b, c, d, t));
            }
        }
        // rem is the index of the last point used by a whole cubic segment. Points from rem to the
        // end are appended as plain polyline points, e.g. indices 3 and 4 of five.
        int rem = (pts.Count - 1) / 3 * 3;
        if (rem < pts.Count - 1 && list.Count > 0)
        {
            for (int i = Math.Max(rem, 1); i < pts.Count; i++)
                list.Add(pts[i]);
        }
        if (list.Count == 0)
        {
            foreach (var p in pts) list.Add(p);
        }
        return list;
    }

    private static IEnumerable<string> SplitGraphemes(string s)
    {
        // Text elements keep surrogate pairs and base-plus-combining sequences together as one
        // string.
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) yield return e.GetTextElement();
    }

    // ── Bezier helpers ──────────────────────────────

    /// <summary>Kurva quadratic bezier (B²(t)).</summary>
    private static Point Quad(Point a, Point b, Point c, double t)
    {
        // At t = 0.5 the weights are 0.25, 0.5 and 0.25.
        var u = 1.0 - t;
        return new Point(u * u * a.X + 2 * u * t * b.X + t * t * c.X,
                          u * u * a.Y + 2 * u * t * b.Y + t * t * c.Y);
    }

    /// <summary>
    /// Evaluates a cubic Bezier with Bernstein weights, which are 1/8, 3/8, 3/8 and 1/8 at t = 0.5.
    /// </summary>
    private static Point Cubic(Point a, Point b, Point c, Point d, double t)
    {
        var u = 1.0 - t;
        double uu = u * u, tt = t * t;
        return new Point(uu * u * a.X + 3 * uu * t * b.X + 3 * u * tt * c.X + tt * t * d.X,
                          uu * u * a.Y + 3 * uu * t * b.Y + 3 * u * tt * c.Y + tt * t * d.Y);
    }

    // ── Glyph drawing ─────────────────────────────

    /// <summary>
    /// Draw glyph pose list ke <see cref="DrawingContext"/> (pakai RotateTransform).
    /// Dipanggil dari context render WPF.
    /// </summary>
    public static void DrawGlyphs(DrawingContext dc, IReadOnlyList<GlyphPose> glyphs, double lineH)
    {
        foreach (var g in glyphs)
        {
            // Each glyph rotates about its own centre. The push is paired with the Pop below, so
            // rotations never accumulate across glyphs.
            dc.PushTransform(new RotateTransform(g.RotDeg, g.X, g.Y));
            // Draw FormattedText so origin lies at (X - Width/2, Y - lineH/2)
            dc.DrawText(g.Ft, new Point(g.X - g.Width / 2.0, g.Y - lineH / 2.0));
            dc.Pop();
        }
    }

    // ── Typeface helper ─────────────────────────────

    /// <summary>
    /// Buat <see cref="Typeface"/> dari font family string dan style.
    /// </summary>
    public static Typeface MakeTypeface(string font, bool bold, bool italic)
    {
        // A blank or whitespace font name falls back to Arial, and stretch is always normal.
        return new Typeface(
            new FontFamily(string.IsNullOrWhiteSpace(font) ? "Arial" : font),
            italic ? FontStyles.Italic : FontStyles.Normal,
            bold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
    }
}
