/*
 * Upscales SkiaSharp bitmaps by four with Real-ESRGAN ONNX models run through ONNX Runtime, after
 * making sure a model file for the chosen profile is on disk. EnsureModelAsync first looks for a
 * local model in the profile's fallback order, then downloads one into the per-user folder. It
 * opens one shared InferenceSession whose fields are guarded by Gate. Upscale reopens the session
 * when the profile changed and runs the color channels tile by tile. When the source has
 * transparency, it also runs the alpha channel through the same model as a gray image, then merges
 * both and resizes to the requested size. EnsureModelAsync has to run before Upscale, because
 * Upscale only opens model files that are already present.
 */
using System.Net.Http;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace Bravatix.Native.Services.DesignTools;

/// <summary>Model Real-ESRGAN: umum seimbang, ilustrasi/anime, atau foto maksimal.</summary>
public enum UpscaleAiProfile
{
    Balanced,
    Illustration,
    PhotoMax,
}

/// <summary>
/// Real-ESRGAN native ONNX — tile ber-padding, output 32-bit RGBA (tidak seperti backend ncnn crash).
/// Mendukung model foto (4×), ilustrasi anime, dan umum seimbang.
/// </summary>
public static class OnnxRealEsrganUpscaler
{
    /// <summary>Scale tetap model Real-ESRGAN (4×) — tile selalu ×4.</summary>
    private const int NativeScale = 4;

    /// <summary>Tile lebih besar = lebih sedikit jahitan border pada gambar besar.</summary>
    private const int DefaultTile = 192;
    /// <summary>
    /// Source pixels of context added on each side of a tile where the image allows it, so the
    /// model sees neighbours across tile borders; at 4× each pad becomes 40 output pixels, which
    /// are cropped away.
    /// </summary>
    private const int TilePad = 10;

    /// <summary>
    /// Guards the session fields below. OpenSession takes this lock even when EnsureLoaded already
    /// holds it, which works because C# lock is re-entrant on the same thread.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// One session for the whole process; OpenSession disposes the previous one before opening
    /// another.
    /// </summary>
    private static InferenceSession? _session;
    private static string? _inputName;
    private static string? _outputName;
    /// <summary>
    /// Profile whose model the open session holds; null when nothing is open or the last open
    /// failed, so EnsureLoaded retries.
    /// </summary>
    private static UpscaleAiProfile? _loadedProfile;
    private static string? _activeModelName;
    /// <summary>
    /// Last failure from finding or opening a model; cleared on a successful open and surfaced
    /// through LoadError and Upscale's exception text.
    /// </summary>
    private static Exception? _loadError;

    /// <summary>
    /// MinBytes is the smallest file size accepted as a complete model, both for files already on
    /// disk and for fresh downloads; Label is the text shown in progress messages.
    /// </summary>
    private readonly record struct ModelSpec(string FileName, string[] Urls, long MinBytes, string Label);

    /// <summary>CDN sendiri sebagai sumber utama — mirror Hugging Face sebagai cadangan.</summary>
    private const string CdnBase = "https://cdn.example/models/upscale/";

    public static bool IsAvailable
    {
        get
        {
            lock (Gate) return _session != null;
        }
    }

    /// <summary>
    /// A dash stands in when no model is open; read without taking Gate.
    /// </summary>
    public static string ActiveModelName => _activeModelName ?? "—";

    public static string? LoadError => _loadError?.Message;

    /// <summary>
    /// Runs two passes over the fallback order: the first only opens local files, the second
    /// downloads. A local model of another profile therefore wins over downloading the requested
    /// one. Throws InvalidOperationException with the last error's message only after every profile
    /// failed to download or load.
    /// </summary>
    public static async Task EnsureModelAsync(
        UpscaleAiProfile profile,
        IProgress<BgProgress>? progress = null,
        CancellationToken ct = default)
    {
        var candidates = ProfileFallbackOrder(profile);
        foreach (var p in candidates)
        {
            if (TryOpenLocal(p, progress))
                return;
        }

        Exception? last = null;
        foreach (var p in candidates)
        {
            try
            {
                await EnsureExactModelAsync(p, progress, ct).ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                // Progress drops to 5 before the next profile's download restarts at 0.
                progress?.Report(new BgProgress(5, $"Model {p} gagal — coba cadangan…"));
            }
        }

        throw new InvalidOperationException(
            "Gagal menyiapkan model Scale Up. " + (last?.Message ?? "Cek koneksi internet."));
    }

    /// <summary>
    /// Requested profile first, then the rest, e.g. PhotoMax gives PhotoMax, Balanced,
    /// Illustration. Any value other than Balanced or Illustration is handled as PhotoMax.
    /// </summary>
    private static UpscaleAiProfile[] ProfileFallbackOrder(UpscaleAiProfile profile) =>
        profile switch
        {
            UpscaleAiProfile.Balanced => new[] { UpscaleAiProfile.Balanced, UpscaleAiProfile.Illustration, UpscaleAiProfile.PhotoMax },
            UpscaleAiProfile.Illustration => new[] { UpscaleAiProfile.Illustration, UpscaleAiProfile.Balanced, UpscaleAiProfile.PhotoMax },
            _ => new[] { UpscaleAiProfile.PhotoMax, UpscaleAiProfile.Balanced, UpscaleAiProfile.Illustration },
        };

    private static bool TryOpenLocal(UpscaleAiProfile profile, IProgress<BgProgress>? progress)
    {
        var spec = GetSpec(profile);
        // First candidate path that exists and reaches MinBytes; smaller files, such as truncated
        // downloads, are skipped.
        var path = EnumerateModelCandidates(spec.FileName)
            .FirstOrDefault(p => File.Exists(p) && new FileInfo(p).Length >= spec.MinBytes);
        if (path == null)
            return false;

        progress?.Report(new BgProgress(85, $"Memuat {spec.Label}…"));
        OpenSession(path, profile);
        // OpenSession leaves _session null when both the DirectML and CPU attempts failed, and
        // EnsureModelAsync then tries the next profile.
        if (_session == null)
            return false;

        progress?.Report(new BgProgress(100, $"Model siap ({_activeModelName})"));
        return true;
    }

    /// <summary>Profil yang dipilih user harus persis masuk — tidak boleh fallback diam-diam ke model lain.</summary>
    private static async Task EnsureExactModelAsync(
        UpscaleAiProfile profile,
        IProgress<BgProgress>? progress,
        CancellationToken ct)
    {
        var spec = GetSpec(profile);
        var localPath = EnumerateModelCandidates(spec.FileName)
            .FirstOrDefault(p => File.Exists(p) && new FileInfo(p).Length >= spec.MinBytes);
        if (localPath != null)
        {
            progress?.Report(new BgProgress(90, $"Memuat {spec.Label} (lokal)…"));
            OpenSession(localPath, profile);
            if (_session != null)
            {
                progress?.Report(new BgProgress(100, $"Model siap ({_activeModelName})"));
                return;
            }
        }

        // Unduh ke direktori user.
        var destPath = GetUserModelPath(spec.FileName);
        // Always downloads to the per-user path; throws when every URL fails, so EnsureModelAsync
        // moves on to the next profile.
        var ok = await TryDownloadModelAsync(destPath, spec.Urls, spec.MinBytes, spec.Label, progress, ct)
            .ConfigureAwait(false);
        if (!ok)
            throw new InvalidOperationException($"Gagal mengunduh model Scale Up ({spec.Label}).");

        progress?.Report(new BgProgress(97, $"Memuat {spec.Label}…"));
        OpenSession(destPath, profile);
        if (_session == null)
            throw new InvalidOperationException(
                $"Model Scale Up gagal dimuat: {_loadError?.Message ?? "unknown"}");

        progress?.Report(new BgProgress(100, $"Model siap ({_activeModelName})"));
    }

    /// <summary>
    /// Returns a new bitmap owned by the caller. The model always works at 4×, so any other target
    /// size is reached by resizing the 4× result. Throws when no session can be opened.
    /// </summary>
    public static SKBitmap Upscale(
        SKBitmap source,
        int targetWidth,
        int targetHeight,
        UpscaleAiProfile profile,
        IProgress<BgProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (targetWidth < 2 || targetHeight < 2)
            throw new ArgumentOutOfRangeException(nameof(targetWidth), "Ukuran target tidak valid.");

        // EnsureLoaded does not throw when the requested file is missing; if a session for another
        // profile is still open, that model is used, otherwise the check below throws.
        EnsureLoaded(profile);
        if (_session == null || _inputName == null || _outputName == null)
            throw new InvalidOperationException(
                $"Model AI Scale Up tidak tersedia: {_loadError?.Message ?? "unknown"}");

        var nativeW = source.Width * NativeScale;
        var nativeH = source.Height * NativeScale;
        progress?.Report(new BgProgress(35, $"AI Scale Up {NativeScale}× ({_activeModelName})…"));

        // Progress ranges: tiles 35–75, alpha pass 78, composing 88, resizing 92.
        using var rgb = RunTiledRgb(source, progress, ct);
        SKBitmap? alphaRgb = null;
        try
        {
            // The alpha pass doubles inference work, so it only runs when sampled pixels show
            // transparency.
            if (HasMeaningfulAlpha(source))
            {
                progress?.Report(new BgProgress(78, "Mempertajam kanal transparan…"));
                // Gets no progress reporter, so its tiles don't push the progress back into the
                // 35–75 range.
                alphaRgb = RunTiledAlphaAsRgb(source, ct);
            }

            progress?.Report(new BgProgress(88, "Menyusun hasil…"));
            using var composed = ComposeRgba(rgb, alphaRgb, nativeW, nativeH);
            // Copied because composed is disposed when this scope ends.
            if (composed.Width == targetWidth && composed.Height == targetHeight)
                return composed.Copy();

            progress?.Report(new BgProgress(92, $"Menyesuaikan ke {targetWidth}×{targetHeight}…"));
            return ResizeLanczos(composed, targetWidth, targetHeight);
        }
        finally
        {
            alphaRgb?.Dispose();
        }
    }

    /// <summary>
    /// Priority is explicit custom size, then longest edge, then factor. Pure arithmetic that does
    /// not touch the model.
    /// </summary>
    public static (int width, int height) ResolveTargetSize(
        int srcW, int srcH, int factor, int customWidth, int customHeight, int longestEdge = 0)
    {
        if (customWidth > 0 || customHeight > 0)
        {
            if (customWidth > 0 && customHeight > 0)
                return (customWidth, customHeight);
            if (customWidth > 0)
            {
                // Width only keeps the aspect ratio: 800×600 with customWidth 1000 gives height
                // round(600 × 1.25) = 750. The height-only branch below mirrors this.
                var h = Math.Max(1, (int)Math.Round(srcH * (customWidth / (double)srcW)));
                return (customWidth, h);
            }

            var w = Math.Max(1, (int)Math.Round(srcW * (customHeight / (double)srcH)));
            return (w, customHeight);
        }

        if (longestEdge > 0)
        {
            // Example: 800×600 with longestEdge 2000 gives ratio 2.5, so the result is 2000×1500.
            var longest = Math.Max(srcW, srcH);
            if (longest <= 0)
                return (longestEdge, longestEdge);
            var ratio = longestEdge / (double)longest;
            var w = Math.Max(1, (int)Math.Round(srcW * ratio));
            var h = Math.Max(1, (int)Math.Round(srcH * ratio));
            return (w, h);
        }

        // A factor of 0 or 1 means the native 4×; other values are clamped to 2..8, so 10 yields
        // 8× and 3 stays 3×.
        var f = Math.Clamp(factor <= 1 ? NativeScale : factor, 2, 8);
        return (srcW * f, srcH * f);
    }

    /// <summary>
    /// Keeps the session when it already holds this profile, otherwise opens the first valid local
    /// file. Never downloads.
    /// </summary>
    private static void EnsureLoaded(UpscaleAiProfile profile)
    {
        lock (Gate)
        {
            if (_session != null && _loadedProfile == profile)
                return;

            var spec = GetSpec(profile);
            var path = EnumerateModelCandidates(spec.FileName)
                .FirstOrDefault(p => File.Exists(p) && new FileInfo(p).Length >= spec.MinBytes);
            if (path == null)
            {
                _loadError = new FileNotFoundException($"Model {spec.FileName} belum diunduh.");
                return;
            }

            OpenSession(path, profile);
        }
    }

    /// <summary>
    /// Tries DirectML first, then plain CPU; the first success fills every session field and clears
    /// _loadError. Only the first input and first output name from the model metadata are used.
    /// </summary>
    private static void OpenSession(string path, UpscaleAiProfile profile)
    {
        lock (Gate)
        {
            // The old session is disposed before any attempt, so a failed open leaves no session
            // at all rather than the previous one.
            _session?.Dispose();
            _session = null;
            _inputName = null;
            _outputName = null;

            Exception? lastErr = null;
            foreach (var tryDml in new[] { true, false })
            {
                try
                {
                    var so = new SessionOptions
                    {
                        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                    };
                    using (so)
                    {
                        if (tryDml)
                            TryEnableDirectMl(so);

                        _session = new InferenceSession(path, so);
                        _inputName = _session.InputMetadata.Keys.First();
                        _outputName = _session.OutputMetadata.Keys.First();
                        _loadedProfile = profile;
                        // The ", CPU" suffix shows in progress text when the DirectML attempt did
                        // not succeed.
                        _activeModelName = Path.GetFileNameWithoutExtension(path) +
                                           (tryDml ? "" : ", CPU");
                        _loadError = null;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    lastErr = ex;
                    try { _session?.Dispose(); } catch { }
                    _session = null;
                }
            }

            // Both attempts failed; the error kept is the one from the CPU attempt.
            _loadError = lastErr;
            _loadedProfile = null;
            _activeModelName = null;
        }
    }

    /// <summary>
    /// Any exception from enabling DirectML is swallowed, so the same options object still serves
    /// the CPU path inside OpenSession.
    /// </summary>
    private static void TryEnableDirectMl(SessionOptions so)
    {
        try
        {
            so.AppendExecutionProvider_DML();
        }
        catch
        {
            // DirectML opsional — CPU fallback sudah andal.
        }
    }

    /// <summary>
    /// Produces an opaque bitmap 4× the source in each direction. Each tile is upscaled with its
    /// padding, and only its unpadded core is written back, so neighbouring tiles meet without
    /// padded edges.
    /// </summary>
    private static SKBitmap RunTiledRgb(SKBitmap source, IProgress<BgProgress>? progress, CancellationToken ct)
    {
        var w = source.Width;
        var h = source.Height;
        var outW = w * NativeScale;
        var outH = h * NativeScale;
        var nativeRgb = new SKBitmap(new SKImageInfo(outW, outH, SKColorType.Rgba8888, SKAlphaType.Opaque));
        nativeRgb.Erase(SKColors.Black);

        var tile = PickTileSize(w, h);
        // Example: 500×300 with tile 192 gives 3×2 tiles; the last column starts at x0 384 with
        // width 116.
        var tilesX = (int)Math.Ceiling(w / (double)tile);
        var tilesY = (int)Math.Ceiling(h / (double)tile);
        var totalTiles = Math.Max(1, tilesX * tilesY);
        var doneTiles = 0;

        for (var ty = 0; ty < tilesY; ty++)
        {
            for (var tx = 0; tx < tilesX; tx++)
            {
                ct.ThrowIfCancellationRequested();
                var x0 = tx * tile;
                var y0 = ty * tile;
                var tw = Math.Min(tile, w - x0);
                var th = Math.Min(tile, h - y0);

                // Padding is clamped to the image: that last-column tile gets padL 10 and padR 0,
                // so it reads x 374..499, width 126.
                var padL = Math.Min(TilePad, x0);
                var padT = Math.Min(TilePad, y0);
                var padR = Math.Min(TilePad, w - (x0 + tw));
                var padB = Math.Min(TilePad, h - (y0 + th));

                var ex0 = x0 - padL;
                var ey0 = y0 - padT;
                var ew = tw + padL + padR;
                var eh = th + padT + padB;

                using var inputTile = ExtractRgbTile(source, ex0, ey0, ew, eh);
                using var outTile = InferRgb(inputTile);
                // For that tile the crop starts at 40 in the model output, spans 464 pixels and
                // lands at x 1536 in the 4× canvas.
                var cropX = padL * NativeScale;
                var cropY = padT * NativeScale;
                var cropW = tw * NativeScale;
                var cropH = th * NativeScale;
                BlitOpaqueRgb(outTile, cropX, cropY, cropW, cropH, nativeRgb, x0 * NativeScale, y0 * NativeScale);

                doneTiles++;
                // Maps finished tiles onto 35..75, e.g. 3 of 6 tiles reports 55.
                var pct = 35 + (int)(doneTiles * 40.0 / totalTiles);
                progress?.Report(new BgProgress(pct, $"AI tile {doneTiles}/{totalTiles}…"));
            }
        }

        return nativeRgb;
    }

    /// <summary>
    /// Alpha is upscaled by the same RGB model: it becomes a gray image here, and ComposeRgba
    /// averages the three channels back into alpha.
    /// </summary>
    private static SKBitmap RunTiledAlphaAsRgb(SKBitmap source, CancellationToken ct)
    {
        using var gray = AlphaToGrayRgb(source);
        return RunTiledRgb(gray, progress: null, ct);
    }

    /// <summary>
    /// Builds a 1×3×h×w float tensor with channels scaled to 0..1, runs the shared session and
    /// converts batch item 0 back into an opaque bitmap.
    /// </summary>
    private static SKBitmap InferRgb(SKBitmap rgb)
    {
        if (_session == null || _inputName == null || _outputName == null)
            throw new InvalidOperationException("Session Scale Up belum siap.");

        var w = rgb.Width;
        var h = rgb.Height;
        var input = new DenseTensor<float>(new[] { 1, 3, h, w });
        var px = rgb.Pixels;
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var c = px[y * w + x];
                input[0, 0, y, x] = c.Red / 255f;
                input[0, 1, y, x] = c.Green / 255f;
                input[0, 2, y, x] = c.Blue / 255f;
            }
        }

        using var results = _session.Run(new[]
        {
            NamedOnnxValue.CreateFromTensor(_inputName, input),
        });

        // The output is matched by name ignoring case, else the first result is taken.
        var output = results.FirstOrDefault(r =>
                         string.Equals(r.Name, _outputName, StringComparison.OrdinalIgnoreCase))
                     ?? results.First();
        var tensor = output.AsTensor<float>();
        var dims = tensor.Dimensions.ToArray();
        // Size comes from the tensor when it is 4-D, otherwise 4× the input is assumed; a 126×212
        // tile normally returns 504×848.
        var outH = dims.Length >= 4 ? dims[2] : h * NativeScale;
        var outW = dims.Length >= 4 ? dims[3] : w * NativeScale;

        var bmp = new SKBitmap(new SKImageInfo(outW, outH, SKColorType.Rgba8888, SKAlphaType.Opaque));
        var arr = bmp.Pixels;
        for (var y = 0; y < outH; y++)
        {
            for (var x = 0; x < outW; x++)
            {
                // Values are rounded and clamped because the model can return numbers slightly
                // outside 0..1.
                var r = (byte)Math.Clamp((int)MathF.Round(tensor[0, 0, y, x] * 255f), 0, 255);
                var g = (byte)Math.Clamp((int)MathF.Round(tensor[0, 1, y, x] * 255f), 0, 255);
                var b = (byte)Math.Clamp((int)MathF.Round(tensor[0, 2, y, x] * 255f), 0, 255);
                arr[y * outW + x] = new SKColor(r, g, b, 255);
            }
        }

        bmp.Pixels = arr;
        return bmp;
    }

    /// <summary>
    /// Copies a region into an opaque tile. Pixels with alpha below 250 are multiplied by alpha,
    /// i.e. laid over black, so red 200 at alpha 128 becomes 100. The caller must keep the region
    /// inside the source.
    /// </summary>
    private static SKBitmap ExtractRgbTile(SKBitmap source, int x, int y, int w, int h)
    {
        var tile = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Opaque));
        var src = source.Pixels;
        var sw = source.Width;
        var dst = tile.Pixels;
        for (var row = 0; row < h; row++)
        {
            var srcRow = (y + row) * sw + x;
            var dstRow = row * w;
            for (var col = 0; col < w; col++)
            {
                var c = src[srcRow + col];
                // Alpha 250 and above counts as fully opaque and keeps its color unchanged.
                if (c.Alpha >= 250)
                {
                    dst[dstRow + col] = new SKColor(c.Red, c.Green, c.Blue, 255);
                }
                else
                {
                    var a = c.Alpha / 255f;
                    dst[dstRow + col] = new SKColor(
                        (byte)Math.Clamp((int)MathF.Round(c.Red * a), 0, 255),
                        (byte)Math.Clamp((int)MathF.Round(c.Green * a), 0, 255),
                        (byte)Math.Clamp((int)MathF.Round(c.Blue * a), 0, 255),
                        255);
                }
            }
        }

        tile.Pixels = dst;
        return tile;
    }

    /// <summary>
    /// Each gray channel equals the source alpha, so the model treats transparency as brightness.
    /// </summary>
    private static SKBitmap AlphaToGrayRgb(SKBitmap source)
    {
        var w = source.Width;
        var h = source.Height;
        var gray = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Opaque));
        var src = source.Pixels;
        var dst = gray.Pixels;
        for (var i = 0; i < src.Length; i++)
        {
            var a = src[i].Alpha;
            dst[i] = new SKColor(a, a, a, 255);
        }

        gray.Pixels = dst;
        return gray;
    }

    /// <summary>
    /// Copies a w×h rectangle forcing alpha 255; it reads and writes the complete pixel arrays of
    /// both bitmaps on every call.
    /// </summary>
    private static void BlitOpaqueRgb(SKBitmap src, int sx, int sy, int w, int h, SKBitmap dest, int dx, int dy)
    {
        var srcW = src.Width;
        var dstW = dest.Width;
        var srcPx = src.Pixels;
        var dstPx = dest.Pixels;
        for (var row = 0; row < h; row++)
        {
            var srcRow = (sy + row) * srcW + sx;
            var dstRow = (dy + row) * dstW + dx;
            for (var col = 0; col < w; col++)
            {
                var c = srcPx[srcRow + col];
                dstPx[dstRow + col] = new SKColor(c.Red, c.Green, c.Blue, 255);
            }
        }

        dest.Pixels = dstPx;
    }

    /// <summary>
    /// Without an alpha image every pixel is opaque. With one, alpha is the average of its three
    /// channels, and colors are divided by alpha/255 with rounding, capped at 255: red 100 at alpha
    /// 128 gives (25500 + 64) / 128 = 199. Alpha 0 or 255 keeps colors as they are.
    /// </summary>
    private static SKBitmap ComposeRgba(SKBitmap rgb, SKBitmap? alphaRgb, int w, int h)
    {
        var outBmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        var colors = rgb.Pixels;
        var dst = outBmp.Pixels;
        if (alphaRgb == null)
        {
            for (var i = 0; i < dst.Length; i++)
            {
                var c = colors[i];
                dst[i] = new SKColor(c.Red, c.Green, c.Blue, 255);
            }
        }
        else
        {
            var alphaCols = alphaRgb.Pixels;
            // Bounded by all three arrays so differing sizes cannot index past any of them.
            for (var i = 0; i < dst.Length && i < colors.Length && i < alphaCols.Length; i++)
            {
                var c = colors[i];
                var ac = alphaCols[i];
                var a = (byte)Math.Clamp((ac.Red + ac.Green + ac.Blue) / 3, 0, 255);
                if (a > 0 && a < 255)
                {
                    dst[i] = new SKColor(
                        (byte)Math.Min(255, (c.Red * 255 + a / 2) / a),
                        (byte)Math.Min(255, (c.Green * 255 + a / 2) / a),
                        (byte)Math.Min(255, (c.Blue * 255 + a / 2) / a),
                        a);
                    continue;
                }

                dst[i] = new SKColor(c.Red, c.Green, c.Blue, a);
            }
        }

        outBmp.Pixels = dst;
        return outBmp;
    }

    /// <summary>
    /// Checks about 8000 evenly spaced pixels instead of all: a 1000×1000 image gives step 125. Any
    /// sampled alpha below 250 counts as transparency.
    /// </summary>
    private static bool HasMeaningfulAlpha(SKBitmap bmp)
    {
        var px = bmp.Pixels;
        var step = Math.Max(1, px.Length / 8000);
        for (var i = 0; i < px.Length; i += step)
        {
            if (px[i].Alpha < 250)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Draws the source stretched to w×h with Mitchell cubic resampling onto a cleared,
    /// premultiplied bitmap that the caller owns.
    /// </summary>
    private static SKBitmap ResizeLanczos(SKBitmap source, int w, int h)
    {
        var dest = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(dest);
        canvas.Clear(SKColors.Transparent);
        using var image = SKImage.FromBitmap(source);
        var sampling = new SKSamplingOptions(SKCubicResampler.Mitchell);
        canvas.DrawImage(image, SKRect.Create(w, h), sampling);
        return dest;
    }

    /// <summary>
    /// Longest edge ≥ 2048 gives 128, ≥ 1280 gives 160, anything smaller gives 192.
    /// </summary>
    private static int PickTileSize(int w, int h)
    {
        var longest = Math.Max(w, h);
        if (longest >= 2048)
            return 128;
        if (longest >= 1280)
            return 160;
        return DefaultTile;
    }

    /// <summary>
    /// URLs are tried in listed order. MinBytes sits below the size named in each label, so only
    /// clearly truncated files are rejected.
    /// </summary>
    private static ModelSpec GetSpec(UpscaleAiProfile profile) =>
        profile switch
        {
            UpscaleAiProfile.Balanced => new(
                "realesr-general-x4v3.onnx",
                new[]
                {
                    $"{CdnBase}realesr-general-x4v3.onnx",
                    "https://huggingface.co/sample-user/tinier-upscale-models/resolve/main/realesr-general-x4v3.onnx",
                    "https://hf-mirror.com/sample-user/tinier-upscale-models/resolve/main/realesr-general-x4v3.onnx",
                },
                3_500_000,
                "Real-ESRGAN Seimbang (~5MB)"),
            UpscaleAiProfile.Illustration => new(
                "realesrgan_anime6b.onnx",
                new[]
                {
                    $"{CdnBase}realesrgan_anime6b.onnx",
                    "https://huggingface.co/RekluzLabs/realesrgan_anime6b.onnx/resolve/main/realesrgan_anime6b.onnx",
                    "https://hf-mirror.com/RekluzLabs/realesrgan_anime6b.onnx/resolve/main/realesrgan_anime6b.onnx",
                },
                15_000_000,
                "Real-ESRGAN Ilustrasi (~18MB)"),
            _ => new(
                "realesrgan-x4plus.onnx",
                new[]
                {
                    $"{CdnBase}realesrgan-x4plus.onnx",
                    "https://huggingface.co/sample-user/tinier-upscale-models/resolve/main/realesrgan-x4plus.onnx",
                    "https://hf-mirror.com/sample-user/tinier-upscale-models/resolve/main/realesrgan-x4plus.onnx",
                },
                50_000_000,
                "Real-ESRGAN Foto Maksimal (~64MB)"),
        };

    /// <summary>
    /// The local application data folder is both the download target and the first place searched.
    /// </summary>
    private static string GetUserModelPath(string fileName)
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "Bravatix", "models", fileName);
    }

    /// <summary>
    /// Lookup order used by every search; enumerated lazily, so callers stop at the first match.
    /// The last path falls back to an empty directory when the assembly location has none.
    /// </summary>
    private static IEnumerable<string> EnumerateModelCandidates(string fileName)
    {
        yield return GetUserModelPath(fileName);
        yield return Path.Combine(AppContext.BaseDirectory, "Assets", "models", fileName);
        yield return Path.Combine(AppContext.BaseDirectory, "models", fileName);
        yield return Path.Combine(
            Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "",
            "Assets", "models", fileName);
    }

    /// <summary>
    /// A valid file already at the destination returns true at once; otherwise URLs are tried in
    /// order until one succeeds.
    /// </summary>
    private static async Task<bool> TryDownloadModelAsync(
        string destPath,
        string[] urls,
        long minBytes,
        string label,
        IProgress<BgProgress>? progress,
        CancellationToken ct)
    {
        if (File.Exists(destPath) && new FileInfo(destPath).Length >= minBytes)
            return true;

        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);

        foreach (var url in urls)
        {
            if (await TryDownloadOneAsync(destPath, url, minBytes, label, progress, ct).ConfigureAwait(false))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Streams into a ".partial" file beside the destination, checks its size and then moves it in.
    /// Every exception, cancellation included, becomes false after the temp file is removed.
    /// </summary>
    private static async Task<bool> TryDownloadOneAsync(
        string destPath,
        string url,
        long minBytes,
        string label,
        IProgress<BgProgress>? progress,
        CancellationToken ct)
    {
        var tmp = destPath + ".partial";
        try
        {
            try
            {
                // A stale partial file is removed first; a failed delete is ignored because
                // File.Create truncates anyway.
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            catch
            {
            }

            progress?.Report(new BgProgress(0, $"Mengunduh {label}…"));
            // A new client per attempt; the 45-minute timeout leaves room for the largest model on
            // slow links.
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 8,
                AutomaticDecompression = System.Net.DecompressionMethods.All,
            };
            using var http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(45),
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) BravatixDesktop/1.0.677");
            http.DefaultRequestHeaders.Accept.ParseAdd("*/*");
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in
            // memory.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return false;

            var total = resp.Content.Headers.ContentLength ?? 0L;
            await using var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var output = File.Create(tmp);
            var buffer = new byte[262_144];
            long readTotal = 0;
            var lastPct = -1;
            while (true)
            {
                var n = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
                if (n <= 0)
                    break;
                await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                readTotal += n;
                if (total > 0)
                {
                    // With a known length, the percentage is capped at 96 and reported only when
                    // it changes.
                    var pct = (int)Math.Clamp(readTotal * 100 / total, 0, 96);
                    if (pct != lastPct)
                    {
                        lastPct = pct;
                        var mbDone = readTotal / 1048576.0;
                        var mbTotal = total / 1048576.0;
                        progress?.Report(new BgProgress(pct, $"Mengunduh {label}: {mbDone:0.0}/{mbTotal:0.0} MB"));
                    }
                }
                else if (readTotal % (4L * 1048576) < buffer.Length)
                {
                    var mb = readTotal / 1048576.0;
                    progress?.Report(new BgProgress(Math.Min(95, (int)mb), $"Mengunduh {label}: {mb:0.0} MB…"));
                }
            }

            await output.FlushAsync(ct).ConfigureAwait(false);
            // Explicit disposal closes the file handle before the size check and the move; the
            // await using disposal later runs again on the closed stream.
            await output.DisposeAsync().ConfigureAwait(false);
            var info = new FileInfo(tmp);
            // A short file counts as a failed download, so the next URL is tried.
            if (info.Length < minBytes)
            {
                try
                {
                    File.Delete(tmp);
                }
                catch
                {
                }

                return false;
            }

            // File.Move does not overwrite here, so an existing destination is deleted first.
            if (File.Exists(destPath))
                File.Delete(destPath);
            File.Move(tmp, destPath);
            return true;
        }
        catch
        {
            try
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            catch
            {
            }

            return false;
        }
    }
}
