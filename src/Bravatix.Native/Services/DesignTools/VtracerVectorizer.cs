/*
 * Converts a raster image into coloured vector outlines and writes them as SVG, plus optional PDF,
 * EPS and PNG preview files. Vectorize runs the steps in a fixed order: decode the image, have
 * Quantize give every pixel a palette index or -1, optionally let RemoveSpeckles merge small
 * regions into a neighbour, then have TraceLayers turn each index's pixel boundary into closed
 * polygons. The row-major labels array (width × height) is the state these steps share, and
 * RemoveSpeckles changes it in place. Every writer fills each colour's loops with the even-odd
 * rule, so an inner loop leaves a hole. Layers are ordered by outline area, largest first, so
 * smaller shapes are drawn on top of larger ones.
 */
using System.Globalization;
using System.IO;
using System.Text;
using SkiaSharp;

namespace Bravatix.Native.Services.DesignTools;

/// <summary>
/// Vektorisasi raster → SVG (+ PDF, EPS, PNG pratinjau) dengan alur gaya VTracer:
/// kuantisasi warna, buang bintik kecil, telusuri batas tiap warna jadi path tertutup.
/// </summary>
public static class VtracerVectorizer
{
    /// <summary>
    /// Label for pixels that belong to no layer. TraceLayers only traces labels from 0 to
    /// palette.Count - 1, so these pixels are never drawn.
    /// </summary>
    private const int Transparent = -1;

    /// <summary>
    /// Runs the synchronous pipeline on a thread-pool thread. The token can stop the task before it
    /// starts and at the checkpoints inside Vectorize.
    /// </summary>
    public static Task<VectorizeResult> VectorizeAsync(
        string inputPath,
        VectorizeOptions options,
        IProgress<BgProgress>? progress = null,
        string? outputDirectory = null,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Vectorize(inputPath, options, progress, outputDirectory, cancellationToken), cancellationToken);

    public static VectorizeResult Vectorize(
        string inputPath,
        VectorizeOptions options,
        IProgress<BgProgress>? progress = null,
        string? outputDirectory = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inputPath);
        // A null options object falls back to the defaults.
        options ??= new VectorizeOptions();
        // When no directory is given, files go into a fixed folder under the temp path.
        // CreateDirectory does nothing if the folder already exists.
        outputDirectory ??= Path.Combine(Path.GetTempPath(), "bravatix-design-tools");
        Directory.CreateDirectory(outputDirectory);

        progress?.Report(new BgProgress(10, "Membaca gambar untuk vektor…"));
        // Decode returns null for a file it cannot read, and that case becomes an exception here.
        using var bitmap = SKBitmap.Decode(inputPath)
            ?? throw new InvalidOperationException("Gagal membaca gambar.");

        progress?.Report(new BgProgress(25, "Mengelompokkan warna…"));
        var (labels, palette) = Quantize(bitmap, options);
        cancellationToken.ThrowIfCancellationRequested();

        // FilterSpeckle is a side length, and the minimum region area is its square. A value of 4
        // removes regions smaller than 16 pixels, and the clamp caps the area at 128² = 16384.
        // Values of 0 or 1 skip the pass.
        var speckle = Math.Clamp(options.FilterSpeckle, 0, 128);
        if (speckle > 1)
        {
            progress?.Report(new BgProgress(40, "Membuang bintik kecil…"));
            RemoveSpeckles(labels, bitmap.Width, bitmap.Height, speckle * speckle);
        }

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new BgProgress(55, "Menelusuri kontur…"));
        var layers = TraceLayers(labels, bitmap.Width, bitmap.Height, palette, cancellationToken);

        // Milliseconds in the timestamp keep runs in different milliseconds from overwriting each
        // other. All output files share this base name and differ only by extension.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        var baseName = Path.Combine(outputDirectory, $"vector-{stamp}");
        // Any CurveMode other than "polygon" (case-insensitive), including null, selects curves.
        // Only the SVG uses this flag; the PDF, EPS and PNG always use straight segments.
        var smooth = !string.Equals(options.CurveMode, "polygon", StringComparison.OrdinalIgnoreCase);
        // The number of decimal places allowed for curve midpoints in the SVG.
        var precision = Math.Clamp(options.PathPrecision, 0, 8);

        progress?.Report(new BgProgress(75, "Menulis SVG…"));
        var svgPath = baseName + ".svg";
        File.WriteAllText(svgPath, BuildSvg(layers, bitmap.Width, bitmap.Height, smooth, precision), Encoding.UTF8);

        string? pdfPath = null;
        if (options.ExportPdf)
        {
            progress?.Report(new BgProgress(82, "Menulis PDF…"));
            pdfPath = baseName + ".pdf";
            File.WriteAllBytes(pdfPath, BuildPdf(layers, bitmap.Width, bitmap.Height));
        }

        string? epsPath = null;
        if (options.ExportEps)
        {
            progress?.Report(new BgProgress(88, "Menulis EPS…"));
            epsPath = baseName + ".eps";
            File.WriteAllText(epsPath, BuildEps(layers, bitmap.Width, bitmap.Height), Encoding.ASCII);
        }

        string? pngPath = null;
        if (options.ExportPngPreview)
        {
            progress?.Report(new BgProgress(94, "Membuat pratinjau…"));
            pngPath = baseName + ".png";
            RenderPreview(layers, bitmap.Width, bitmap.Height, pngPath);
        }

        progress?.Report(new BgProgress(100, "Selesai"));
        return new VectorizeResult
        {
            SvgPath = svgPath,
            PdfPath = pdfPath,
            EpsPath = epsPath,
            PreviewPngPath = pngPath,
            Width = bitmap.Width,
            Height = bitmap.Height,
            Engine = "Tracer kontur",
        };
    }

    /// <summary>Satu warna beserta loop-loop poligonnya (isi even-odd).</summary>
    public sealed class VectorLayer
    {
        public SKColor Color { get; init; }
        /// <summary>
        /// Each loop is a closed polygon of pixel-corner coordinates. Its first point is not
        /// repeated at the end.
        /// </summary>
        public List<List<SKPointI>> Loops { get; init; } = [];
    }

    /// <summary>Label warna per piksel (-1 = transparan) dan palet.</summary>
    public static (int[] Labels, List<SKColor> Palette) Quantize(SKBitmap bitmap, VectorizeOptions options)
    {
        int w = bitmap.Width, h = bitmap.Height;
        var pixels = bitmap.Pixels;
        var labels = new int[w * h];
        var palette = new List<SKColor>();

        // Black-and-white mode is used when the preset, the AdaptiveBw flag or the "grayscale-cut"
        // clustering asks for it. It produces a palette of one black entry.
        bool bw = options.Preset == VectorizePresetKind.BlackWhite || options.AdaptiveBw
            || string.Equals(options.Clustering, "grayscale-cut", StringComparison.OrdinalIgnoreCase);
        if (bw)
        {
            var threshold = Math.Clamp(options.BwThreshold, 0, 255);
            palette.Add(SKColors.Black);
            for (int i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                // Uses the Rec. 601 luma weights. A pixel becomes black only if its alpha is at
                // least 128 and it is darker than the threshold. With a threshold of 128, grey
                // (100,100,100) has luma 100 and becomes label 0, while (200,200,200) becomes
                // transparent.
                var luma = (0.299 * p.Red) + (0.587 * p.Green) + (0.114 * p.Blue);
                labels[i] = p.Alpha >= 128 && luma < threshold ? 0 : Transparent;
            }

            return (labels, palette);
        }

        // Presisi warna: jumlah bit per kanal yang dipertahankan.
        int bits = Math.Clamp(options.ColorPrecision, 1, 8);
        int shift = 8 - bits;
        var counts = new Dictionary<int, int>();
        var keys = new int[pixels.Length];
        for (int i = 0; i < pixels.Length; i++)
        {
            var p = pixels[i];
            // In both modes, pixels with alpha below 128 are treated as transparent.
            if (p.Alpha < 128)
            {
                keys[i] = Transparent;
                continue;
            }

            // Packs the truncated channels into one key. With 4 bits, shift is 4, so red 0xAB
            // becomes 0xA. Pixels whose colours differ only in the dropped low bits share a key.
            int key = ((p.Red >> shift) << 16) | ((p.Green >> shift) << 8) | (p.Blue >> shift);
            keys[i] = key;
            counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
        }

        // The Photo preset doubles the colour budget and allows 2 to 128 colours. Other presets
        // allow 1 to 64.
        int maxColors = options.Preset == VectorizePresetKind.Photo
            ? Math.Clamp(options.MaxColors * 2, 2, 128)
            : Math.Clamp(options.MaxColors, 1, 64);
        // Keeps the most frequent keys. OrderByDescending is stable, so tied counts keep the
        // dictionary's enumeration order.
        var chosen = counts.OrderByDescending(kv => kv.Value).Take(maxColors).Select(kv => kv.Key).ToList();
        // Adds half of a bucket so each palette colour sits in the middle of its range. With shift
        // 4, half is 8 and key red 0xA becomes 0xA0 + 8 = 0xA8. With 8 bits, shift is 0 and
        // colours stay exact.
        int half = shift > 0 ? 1 << (shift - 1) : 0;
        foreach (var key in chosen)
        {
            palette.Add(new SKColor(
                (byte)Math.Min(255, (((key >> 16) & 0xFF) << shift) + half),
                (byte)Math.Min(255, (((key >> 8) & 0xFF) << shift) + half),
                (byte)Math.Min(255, ((key & 0xFF) << shift) + half)));
        }

        // Maps each key to its palette index. A key that was not chosen is matched with Nearest on
        // the first pixel found with that key. The result is cached, so every later pixel with the
        // same key gets that index even if its exact colour differs. If no pixel is opaque, the
        // palette is empty but Nearest is never reached.
        var map = new Dictionary<int, int>();
        for (int i = 0; i < chosen.Count; i++) map[chosen[i]] = i;
        for (int i = 0; i < keys.Length; i++)
        {
            var key = keys[i];
            if (key == Transparent)
            {
                labels[i] = Transparent;
                continue;
            }

            if (!map.TryGetValue(key, out var idx))
            {
                idx = Nearest(palette, pixels[i]);
                map[key] = idx;
            }

            labels[i] = idx;
        }

        return (labels, palette);
    }

    /// <summary>
    /// Finds the closest palette entry by squared channel difference, weighted 3:4:2 for
    /// red:green:blue. For example, a difference of (10,0,0) scores 300 and (0,10,0) scores 400.
    /// The strict comparison keeps the lower index on ties, and an empty palette returns 0.
    /// </summary>
    private static int Nearest(List<SKColor> palette, SKColor c)
    {
        int best = 0;
        long bestD = long.MaxValue;
        for (int i = 0; i < palette.Count; i++)
        {
            long dr = palette[i].Red - c.Red, dg = palette[i].Green - c.Green, db = palette[i].Blue - c.Blue;
            long d = (dr * dr * 3) + (dg * dg * 4) + (db * db * 2);
            if (d < bestD)
            {
                bestD = d;
                best = i;
            }
        }

        return best;
    }

    /// <summary>Area sewarna yang lebih kecil dari <paramref name="minArea"/> piksel diserap warna tetangga terbanyak.</summary>
    public static void RemoveSpeckles(int[] labels, int w, int h, int minArea)
    {
        // Flood-fills each 4-connected region of equal labels exactly once, because every pixel
        // pushed is marked seen. Transparent (-1) regions are handled the same way. A small
        // transparent hole takes its neighbours' colour, and a small coloured blot next to mostly
        // transparent pixels becomes transparent.
        var seen = new bool[labels.Length];
        var stack = new Stack<int>();
        var region = new List<int>();
        var neighbourCounts = new Dictionary<int, int>();
        for (int start = 0; start < labels.Length; start++)
        {
            if (seen[start])
                continue;

            int label = labels[start];
            region.Clear();
            neighbourCounts.Clear();
            stack.Push(start);
            seen[start] = true;
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                region.Add(i);
                // Turns the flat row-major index back into coordinates.
                int x = i % w, y = i / w;
                Visit(x - 1, y);
                Visit(x + 1, y);
                Visit(x, y - 1);
                Visit(x, y + 1);
            }

            // Regions that are large enough stay as they are. So does a region with no differing
            // neighbours, such as an image of a single label.
            if (region.Count >= minArea || neighbourCounts.Count == 0)
                continue;

            // neighbourCounts counts contacts along region edges, so one neighbouring pixel that
            // touches several region pixels is counted several times. The region is relabelled at
            // once, so regions processed later see the new label.
            int replacement = neighbourCounts.OrderByDescending(kv => kv.Value).First().Key;
            foreach (var i in region)
                labels[i] = replacement;

            // Uses the current region's label. Pixels with the same label join the fill; any other
            // pixel inside the image counts as a neighbour.
            void Visit(int nx, int ny)
            {
                if (nx < 0 || ny < 0 || nx >= w || ny >= h)
                    return;
                int n = (ny * w) + nx;
                if (labels[n] == label)
                {
                    if (!seen[n])
                    {
                        seen[n] = true;
                        stack.Push(n);
                    }
                }
                else
                {
                    neighbourCounts[labels[n]] = neighbourCounts.TryGetValue(labels[n], out var c) ? c + 1 : 1;
                }
            }
        }
    }

    /// <summary>Batas tiap warna jadi loop tertutup (titik sudut piksel, tanpa titik segaris).</summary>
    public static List<VectorLayer> TraceLayers(int[] labels, int w, int h, IReadOnlyList<SKColor> palette, CancellationToken ct = default)
    {
        var layers = new List<VectorLayer>();
        for (int label = 0; label < palette.Count; label++)
        {
            // Cancellation is checked once per palette colour.
            ct.ThrowIfCancellationRequested();
            var loops = TraceLabel(labels, w, h, label);
            if (loops.Count > 0)
                layers.Add(new VectorLayer { Color = palette[label], Loops = loops });
        }

        // Warna dengan area terbesar digambar dulu (tumpukan).
        layers.Sort((a, b) => LoopArea(b).CompareTo(LoopArea(a)));
        return layers;
    }

    /// <summary>
    /// Adds the absolute area of every loop, holes included. The result ranks layers by total
    /// outline size, not by filled area.
    /// </summary>
    private static double LoopArea(VectorLayer layer)
    {
        double total = 0;
        foreach (var loop in layer.Loops)
        {
            double a = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                var p = loop[i];
                var q = loop[(i + 1) % loop.Count];
                // Shoelace sum. For the unit square (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1,
                // 0, so the area is 2 / 2 = 1.
                a += ((double)p.X * q.Y) - ((double)q.X * p.Y);
            }

            total += Math.Abs(a) / 2;
        }

        return total;
    }

    private static List<List<SKPointI>> TraceLabel(int[] labels, int w, int h, int label)
    {
        // Sisi berarah searah jarum jam mengelilingi tiap piksel label yang berbatasan dengan warna lain.
        var fromX = new List<int>();
        // Edges are kept in parallel lists, and an edge's id is its index in these lists.
        var fromY = new List<int>();
        var toX = new List<int>();
        var toY = new List<int>();
        // Lists the ids of the edges leaving each corner vertex. A vertex has two entries when two
        // label pixels touch only at that corner.
        var outgoing = new Dictionary<long, List<int>>();

        void AddEdge(int x0, int y0, int x1, int y1)
        {
            int id = fromX.Count;
            fromX.Add(x0);
            fromY.Add(y0);
            toX.Add(x1);
            toY.Add(y1);
            // Vertex x runs from 0 to w, so the row width is w + 1. The long type keeps large
            // images from overflowing the key.
            long key = ((long)y0 * (w + 1)) + x0;
            if (!outgoing.TryGetValue(key, out var list))
                outgoing[key] = list = new List<int>(2);
            list.Add(id);
        }

        // Anything outside the image counts as "not this label", so label pixels on the border
        // produce edges along it.
        bool Is(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && labels[(y * w) + x] == label;

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                if (labels[(y * w) + x] != label)
                    continue;
                // With y pointing down, edges run top left→right, right down, bottom right→left
                // and left up, which is clockwise on screen. A side shared by two label pixels
                // never gets an edge, so only boundaries remain.
                if (!Is(x, y - 1)) AddEdge(x, y, x + 1, y);
                if (!Is(x + 1, y)) AddEdge(x + 1, y, x + 1, y + 1);
                if (!Is(x, y + 1)) AddEdge(x + 1, y + 1, x, y + 1);
                if (!Is(x - 1, y)) AddEdge(x, y + 1, x, y);
            }
        }

        var used = new bool[fromX.Count];
        var loops = new List<List<SKPointI>>();
        for (int e = 0; e < used.Length; e++)
        {
            if (used[e])
                continue;

            var loop = new List<SKPointI>();
            int cur = e;
            // Follows connected edges from each unused edge until it reaches a used one, which for
            // a closed boundary is the starting edge. At a corner shared by two touching pixels,
            // the first unused edge in insertion order is taken.
            while (!used[cur])
            {
                used[cur] = true;
                loop.Add(new SKPointI(fromX[cur], fromY[cur]));
                long key = ((long)toY[cur] * (w + 1)) + toX[cur];
                // If the end vertex has no outgoing edge or all its edges are used, the walk stops
                // with the points collected so far.
                if (!outgoing.TryGetValue(key, out var next))
                    break;
                int pick = -1;
                foreach (var candidate in next)
                {
                    if (!used[candidate])
                    {
                        pick = candidate;
                        break;
                    }
                }

                if (pick < 0)
                    break;
                cur = pick;
            }

            // Collinear vertices are dropped first. A single pixel still keeps 4 corners, so the
            // 3-point minimum only removes degenerate walks.
            var simplified = RemoveCollinear(loop);
            if (simplified.Count >= 3)
                loops.Add(simplified);
        }

        return loops;
    }

    private static List<SKPointI> RemoveCollinear(List<SKPointI> loop)
    {
        var result = new List<SKPointI>(loop.Count);
        int n = loop.Count;
        for (int i = 0; i < n; i++)
        {
            var prev = loop[(i - 1 + n) % n];
            var cur = loop[i];
            var next = loop[(i + 1) % n];
            // Uses the cross product of the incoming and outgoing directions; zero means the path
            // goes straight through. For a run of 3 pixels in a row, the 8 boundary vertices
            // reduce to the 4 corners.
            long cross = ((long)(cur.X - prev.X) * (next.Y - cur.Y)) - ((long)(cur.Y - prev.Y) * (next.X - cur.X));
            if (cross != 0)
                result.Add(cur);
        }

        return result;
    }

    public static string BuildSvg(IReadOnlyList<VectorLayer> layers, int w, int h, bool smooth, int precision)
    {
        // Builds a custom format with up to precision optional decimals. With precision 2, 2.5
        // prints as "2.5" and 3 as "3".
        var fmt = "0." + new string('#', Math.Max(0, precision));
        string F(double v) => v.ToString(fmt, CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        // The viewBox matches the pixel size, so path coordinates are pixel corners.
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" width=\"{w}\" height=\"{h}\" viewBox=\"0 0 {w} {h}\">\n");
        foreach (var layer in layers)
        {
            // All loops of one colour go into one path, so the evenodd rule cuts holes where loops
            // nest.
            sb.Append("<path fill=\"").Append(Hex(layer.Color)).Append("\" fill-rule=\"evenodd\" d=\"");
            foreach (var loop in layer.Loops)
            {
                if (smooth && loop.Count >= 4)
                {
                    // Kurva kuadratik lewat titik tengah sisi: tangga piksel jadi halus.
                    var start = Mid(loop[^1], loop[0]);
                    sb.Append('M').Append(F(start.X)).Append(' ').Append(F(start.Y));
                    for (int i = 0; i < loop.Count; i++)
                    {
                        var c = loop[i];
                        var m = Mid(c, loop[(i + 1) % loop.Count]);
                        // Control points are integer vertices written as they are, and only the
                        // midpoints go through F.
                        sb.Append('Q').Append(c.X).Append(' ').Append(c.Y).Append(' ').Append(F(m.X)).Append(' ').Append(F(m.Y));
                    }
                }
                else
                {
                    // In polygon mode the output has only integer vertices and L segments.
                    sb.Append('M').Append(loop[0].X).Append(' ').Append(loop[0].Y);
                    for (int i = 1; i < loop.Count; i++)
                        sb.Append('L').Append(loop[i].X).Append(' ').Append(loop[i].Y);
                }

                sb.Append('Z');
            }

            sb.Append("\"/>\n");
        }

        sb.Append("</svg>\n");
        return sb.ToString();
    }

    public static byte[] BuildPdf(IReadOnlyList<VectorLayer> layers, int w, int h)
    {
        var content = new StringBuilder();
        foreach (var layer in layers)
        {
            // Sets the fill colour with rg, in the range 0 to 1 with three decimals.
            content.Append(CultureInfo.InvariantCulture,
                $"{layer.Color.Red / 255.0:0.###} {layer.Color.Green / 255.0:0.###} {layer.Color.Blue / 255.0:0.###} rg\n");
            foreach (var loop in layer.Loops)
            {
                // PDF's y axis points up, so y is flipped as h - y.
                content.Append(CultureInfo.InvariantCulture, $"{loop[0].X} {h - loop[0].Y} m\n");
                for (int i = 1; i < loop.Count; i++)
                    content.Append(CultureInfo.InvariantCulture, $"{loop[i].X} {h - loop[i].Y} l\n");
                content.Append("h\n");
            }

            // One even-odd fill per layer covers all of its subpaths.
            content.Append("f*\n");
        }

        var stream = Encoding.ASCII.GetBytes(content.ToString());
        // Objects 1 to 3 are fixed text. The content stream is written separately as object 4 so
        // its byte length can be put in its header.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Contents 4 0 R /Resources << >> >>",
        };

        using var ms = new MemoryStream();
        void Write(string s)
        {
            var b = Encoding.ASCII.GetBytes(s);
            ms.Write(b, 0, b.Length);
        }

        var offsets = new List<long>();
        // Offsets are byte positions in the output. ASCII writes one byte per character, so the
        // position of the stream matches.
        Write("%PDF-1.4\n");
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(ms.Position);
            Write($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        offsets.Add(ms.Position);
        Write($"4 0 obj\n<< /Length {stream.Length} >>\nstream\n");
        ms.Write(stream, 0, stream.Length);
        Write("\nendstream\nendobj\n");

        long xref = ms.Position;
        // Entry 0 is the required free-list head. Each entry is 20 bytes: a 10-digit offset, a
        // generation number, a flag and a two-byte line end.
        Write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var off in offsets)
            Write($"{off:D10} 00000 n \n");
        // Size is one more than the number of objects, which is 5 here.
        Write($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return ms.ToArray();
    }

    public static string BuildEps(IReadOnlyList<VectorLayer> layers, int w, int h)
    {
        var sb = new StringBuilder();
        // The bounding box uses the pixel size as points, and y is flipped the same way as in the
        // PDF.
        sb.Append("%!PS-Adobe-3.0 EPSF-3.0\n");
        sb.Append(CultureInfo.InvariantCulture, $"%%BoundingBox: 0 0 {w} {h}\n");
        sb.Append("%%Creator: Bravatix Native\n%%EndComments\n");
        foreach (var layer in layers)
        {
            sb.Append(CultureInfo.InvariantCulture,
                $"{layer.Color.Red / 255.0:0.###} {layer.Color.Green / 255.0:0.###} {layer.Color.Blue / 255.0:0.###} setrgbcolor\nnewpath\n");
            foreach (var loop in layer.Loops)
            {
                sb.Append(CultureInfo.InvariantCulture, $"{loop[0].X} {h - loop[0].Y} moveto\n");
                for (int i = 1; i < loop.Count; i++)
                    sb.Append(CultureInfo.InvariantCulture, $"{loop[i].X} {h - loop[i].Y} lineto\n");
                sb.Append("closepath\n");
            }

            sb.Append("eofill\n");
        }

        sb.Append("showpage\n%%EOF\n");
        return sb.ToString();
    }

    private static void RenderPreview(IReadOnlyList<VectorLayer> layers, int w, int h, string outPath)
    {
        // Dimensions are raised to at least 1 so the bitmap can be created. The background stays
        // transparent where no layer covers it.
        using var surface = new SKBitmap(new SKImageInfo(Math.Max(1, w), Math.Max(1, h), SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(surface))
        {
            canvas.Clear(SKColors.Transparent);
            foreach (var layer in layers)
            {
                using var path = new SKPath { FillType = SKPathFillType.EvenOdd };
                foreach (var loop in layer.Loops)
                {
                    path.MoveTo(loop[0].X, loop[0].Y);
                    for (int i = 1; i < loop.Count; i++)
                        path.LineTo(loop[i].X, loop[i].Y);
                    // The preview draws straight segments only, even when the SVG uses curves.
                    path.Close();
                }

                using var paint = new SKPaint { Color = layer.Color, IsAntialias = true, Style = SKPaintStyle.Fill };
                canvas.DrawPath(path, paint);
            }
        }

        using var image = SKImage.FromBitmap(surface);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var fs = File.Create(outPath);
        data.SaveTo(fs);
    }

    private static (double X, double Y) Mid(SKPointI a, SKPointI b) => ((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);

    /// <summary>
    /// Writes "#RRGGBB"; the alpha channel is dropped.
    /// </summary>
    private static string Hex(SKColor c) => $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";
}
