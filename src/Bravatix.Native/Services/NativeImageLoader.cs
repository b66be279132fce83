/*
 * Loads images by URL for the WPF views, trying a shared in-memory dictionary first, then a
 * per-user disk folder, and only then the network. Every lookup and write of that dictionary
 * happens under one lock, but decoding and I/O happen outside it, so two threads may both load the
 * same key and the later write wins. Decoded bitmaps are frozen and corrected for EXIF
 * orientation, so they can be handed between threads. The remaining helpers do layout math for
 * logos on a garment artboard: percent scale to pixels or centimetres, centring, letterboxing, and
 * trimming transparent borders.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

public static class NativeImageLoader
{
    /// <summary>
    /// One client is shared by every download, with a 30-second timeout and an Accept header that
    /// prefers images.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();
    /// <summary>
    /// Keys come from CacheKey or CatalogThumbCacheKey and are compared case-insensitively, so URLs
    /// that differ only in letter case share one entry.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();
    /// <summary>
    /// An empty string here means the folder could not be created, and DiskPathFor then returns
    /// null, which turns off the disk cache everywhere.
    /// </summary>
    private static readonly string DiskCacheDir = InitDiskCacheDir();

    private static HttpClient CreateHttp()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("BravatixNative/0.1.0");
        client.DefaultRequestHeaders.Accept.ParseAdd("image/*,*/*;q=0.8");
        return client;
    }

    private static string InitDiskCacheDir()
    {
        // Any failure to resolve or create the folder is swallowed so that the static
        // initialisation of this class cannot throw.
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BravatixCache", "imgcache");
            Directory.CreateDirectory(dir);
            return dir;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Path di disk untuk satu kombinasi (url absolute + decodeWidth) — nama file dari hash SHA1 key.
    /// </summary>
    private static string? DiskPathFor(string cacheKey)
    {
        if (string.IsNullOrEmpty(DiskCacheDir)) return null;
        // The key is hashed because it holds a full URL that cannot be used as a file name; the
        // 40-character hex digest gives a fixed-length name.
        var hash = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(cacheKey));
        return Path.Combine(DiskCacheDir, Convert.ToHexString(hash) + ".img");
    }

    /// <summary>
    /// Buang cache untuk image URL tertentu — dipakai saat user upload ulang foto yang
    /// kebetulan overwrite file dengan URL identik (e.g. photo_nama-produk.jpg).
    /// </summary>
    public static void InvalidateUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        var abs = AbsoluteUrl(url);
        // In-memory: hapus semua entry dengan prefix sama (decodeWidth bisa bervariasi)
        var baseAbs = abs.Split('?', 2)[0]; // hilangkan query supaya versi ?v= juga kena
        lock (Gate)
        {
            var toRemove = Cache.Keys.Where(k => k.StartsWith(baseAbs, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var k in toRemove) Cache.Remove(k);
        }
        // Disk: delete file dengan berbagai kombinasi decodeWidth yang umum dipakai
        try
        {
            // Disk file names are hashes, so they cannot be matched by prefix; instead, only these
            // widths plus the "full" variant are recomputed and deleted, for both the query-less
            // and the full URL.
            int?[] widths = { null, 96, 160, 256, 280, 512, 800, 1200, 1600 };
            foreach (var w in widths)
            {
                var p1 = DiskPathFor(baseAbs + "|" + (w?.ToString() ?? "full"));
                if (p1 != null && File.Exists(p1)) File.Delete(p1);
                var p2 = DiskPathFor(abs + "|" + (w?.ToString() ?? "full"));
                if (p2 != null && File.Exists(p2)) File.Delete(p2);
            }
        }
        catch { }
    }

    /// <summary>
    /// Tambah query <c>v=</c> supaya URL unik per-bust (untuk force refresh).
    /// Pakai saat user upload ulang foto dengan filename yang sama (cache lama tetap nyangkut).
    /// </summary>
    public static string WithCacheBust(string? url, string? bust)
    {
        if (string.IsNullOrWhiteSpace(url)) return url ?? "";
        if (string.IsNullOrWhiteSpace(bust)) return url;
        // Example: "a.jpg" with bust "5" gives "a.jpg?v=5", while "a.jpg?x=1" gives
        // "a.jpg?x=1&v=5"; the bust value is percent-escaped first.
        var sep = url.Contains('?') ? "&" : "?";
        var b = Uri.EscapeDataString(bust);
        return $"{url}{sep}v={b}";
    }

    public static string AbsoluteUrl(string url)
    {
        var u = url.Trim();
        if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return u;
        var server = (App.Settings?.ServerUrl ?? AppSettings.Load().ServerUrl).TrimEnd('/');
        return u.StartsWith('/') ? server + u : $"{server}/{u.TrimStart('/')}";
    }

    /// <summary>Lebar kaos standar (cm) — artboard kaos didesain 40 cm; logo 100% = 20% artboard.</summary>
    public const double GarmentChestCm = 40.0;

    /// <summary>
    /// Image WPF dengan cache bitmap + decode width untuk mengurangi lag saat zoom/list/catalog.
    /// </summary>
    public static System.Windows.Controls.Image? CreateImage(string? url, int? decodeWidth = null)
    {
        // This uses the network-enabled path, so on a cache miss the call blocks until the
        // download finishes or fails.
        var bmp = LoadBitmap(url, decodeWidth);
        if (bmp is null) return null;
        var img = new System.Windows.Controls.Image
        {
            Source = bmp,
            Stretch = System.Windows.Media.Stretch.Uniform,
        };
        img.SnapsToDevicePixels = true;
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
        return img;
    }

    /// <summary>Logo outlet — URL dari <c>Store.logo</c> tenant, bukan lencana statis Bravatix.</summary>
    public static System.Windows.Controls.Image? CreateStoreLogo(string? logoUrl, int decodeWidth = 160, double maxHeight = 64)
    {
        System.Windows.Controls.Image? img = null;
        // A blank URL or any load error falls through to the packaged default logo, so a store
        // logo can only be null when that asset also fails to load.
        if (!string.IsNullOrWhiteSpace(logoUrl))
        {
            try
            {
                img = CreateImage(logoUrl, decodeWidth);
            }
            catch
            {
                img = null;
            }
        }

        if (img is null)
        {
            // Fallback ke brand default Bravatix
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri("pack://application:,,,/Assets/bravatix-logo.png", UriKind.Absolute);
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                // IgnoreImageCache makes WPF decode the asset again instead of reusing a copy held
                // by its own URI cache.
                bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile | System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
                bmp.EndInit();
                if (bmp.CanFreeze) bmp.Freeze();
                img = new System.Windows.Controls.Image
                {
                    Source = bmp,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                };
                img.SnapsToDevicePixels = true;
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
            }
            catch
            {
                return null;
            }
        }

        // MaxHeight and centring are applied to both the store image and the fallback, so callers
        // get the same layout either way.
        img.MaxHeight = maxHeight;
        img.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        return img;
    }

    /// <summary>Hanya cache memori/disk — tanpa unduh jaringan (tanpa freeze besar di UI fitting room).</summary>
    public static BitmapSource? TryGetCached(string? url, int? decodeWidth = null, bool preferPortrait = false)
        => LoadBitmap(url, decodeWidth, allowNetwork: false, preferPortrait);

    /// <summary>Cache memori saja (sync, tanpa await) — untuk prefill asset pengantar cover pakai logoUrl yg sama.</summary>
    public static BitmapSource? TryGetMemoryCached(string? url, int? decodeWidth = null, bool preferPortrait = false)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // No disk or network access happens here, so this can be called on the UI thread without
        // stalling it.
        var abs = AbsoluteUrl(url);
        var key = CacheKey(abs, decodeWidth, preferPortrait);
        lock (Gate)
        {
            return Cache.TryGetValue(key, out var cached) ? cached : null;
        }
    }

    /// <summary>Versi async — pre-load gambar produk di background agar tidak freeze UI Catalog grid.</summary>
    public static async Task<BitmapSource?> LoadBitmapAsync(
        string? url, int? decodeWidth = null,
        System.Threading.CancellationToken cancellationToken = default,
        bool preferPortrait = false)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var abs = AbsoluteUrl(url);
        var cacheKey = CacheKey(abs, decodeWidth, preferPortrait);
        lock (Gate)
        {
            if (Cache.TryGetValue(cacheKey, out var cached)) return cached;
        }

        // The disk key leaves out the portrait flag because the file holds the raw downloaded
        // bytes, and rotation is applied again when they are decoded.
        var diskKey = abs + "|" + (decodeWidth?.ToString() ?? "full");
        var diskPath = DiskPathFor(diskKey);
        byte[]? bytes = null;
        BitmapSource? bmp = null;
        if (diskPath != null && File.Exists(diskPath))
        {
            try
            {
                bytes = await File.ReadAllBytesAsync(diskPath, cancellationToken);
                // A corrupt or unreadable disk file is treated as a miss, and the bitmap is
                // downloaded again.
                if (bytes.Length > 0) bmp = Decode(bytes, decodeWidth, preferPortrait);
            }
            catch { bytes = null; bmp = null; }
        }

        if (bmp is null || bmp.PixelWidth < 1 || bmp.PixelHeight < 1)
        {
            // Unlike LoadBitmap, this path does not catch network errors: HTTP failures, timeouts
            // and cancellation propagate to the caller.
            using var resp = await Http.GetAsync(abs, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            resp.EnsureSuccessStatusCode();
            bytes = await resp.Content.ReadAsByteArrayAsync(cancellationToken);
            if (bytes.Length == 0) return null;
            bmp = Decode(bytes, decodeWidth, preferPortrait);
            if (diskPath != null && bmp is not null && bmp.PixelWidth >= 1 && bmp.PixelHeight >= 1)
            {
                // The write ignores the caller's token so that a download which already finished
                // is still saved to disk after cancellation.
                try { await File.WriteAllBytesAsync(diskPath, bytes, System.Threading.CancellationToken.None); }
                catch { }
            }
        }

        if (bmp is null || bmp.PixelWidth < 1 || bmp.PixelHeight < 1) return null;
        lock (Gate)
        {
            Cache[cacheKey] = bmp;
        }
        return bmp;
    }

    public static BitmapSource? LoadBitmap(string? url, int? decodeWidth = null)
        => LoadBitmap(url, decodeWidth, allowNetwork: true);

    public static BitmapSource? LoadBitmap(string? url, int? decodeWidth, bool allowNetwork)
        => LoadBitmap(url, decodeWidth, allowNetwork, false);

    /// <summary>
    /// Order is memory, then disk, then a blocking download; allowNetwork false stops after the
    /// disk step and returns null on a miss.
    /// </summary>
    public static BitmapSource? LoadBitmap(string? url, int? decodeWidth, bool allowNetwork, bool preferPortrait)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var abs = AbsoluteUrl(url);
        var cacheKey = CacheKey(abs, decodeWidth, preferPortrait);
        lock (Gate)
        {
            if (Cache.TryGetValue(cacheKey, out var cached)) return cached;
        }

        var diskKey = abs + "|" + (decodeWidth?.ToString() ?? "full");
        var diskPath = DiskPathFor(diskKey);
        if (diskPath != null && File.Exists(diskPath))
        {
            try
            {
                var local = File.ReadAllBytes(diskPath);
                if (local.Length > 0)
                {
                    var decoded = Decode(local, decodeWidth, preferPortrait);
                    // Only a bitmap with at least one pixel in each direction is cached, so an
                    // empty decode never becomes a sticky memory entry.
                    if (decoded is not null && decoded.PixelWidth >= 1 && decoded.PixelHeight >= 1)
                    {
                        lock (Gate)
                        {
                            Cache[cacheKey] = decoded;
                        }
                        return decoded;
                    }
                }
            }
            catch { }
        }

        if (!allowNetwork) return null;

        BitmapSource? bmp = null;
        try
        {
            // The task is awaited synchronously, which blocks the calling thread for up to the
            // client timeout.
            var bytes = Http.GetByteArrayAsync(abs).ConfigureAwait(false).GetAwaiter().GetResult();
            if (bytes.Length == 0) return null;
            bmp = Decode(bytes, decodeWidth, preferPortrait);
            if (diskPath is not null && bmp is not null && bmp.PixelWidth >= 1 && bmp.PixelHeight >= 1)
            {
                try { File.WriteAllBytes(diskPath, bytes); } catch { }
            }
        }
        catch
        {
            // If the download or decode throws, WPF is asked to load the URI itself. The result of
            // that attempt is cached in memory but not written to disk, since no bytes are
            // available.
            try
            {
                var fallback = new BitmapImage();
                fallback.BeginInit();
                fallback.UriSource = new Uri(abs, UriKind.Absolute);
                fallback.CacheOption = BitmapCacheOption.OnLoad;
                fallback.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache;
                if (decodeWidth is > 0) fallback.DecodePixelWidth = decodeWidth.Value;
                fallback.EndInit();
                if (fallback.CanFreeze) fallback.Freeze();
                bmp = preferPortrait ? EnsurePortrait(fallback) : fallback;
            }
            catch { return null; }
        }

        if (bmp is null || bmp.PixelWidth < 1 || bmp.PixelHeight < 1) return null;
        lock (Gate)
        {
            Cache[cacheKey] = bmp;
        }
        return bmp;
    }

    /// <summary>Hitung letterbox rect untuk display image (preserve aspect).</summary>
    public static Rect Letterbox(double hostW, double hostH, double imageW, double imageH, double margin = 0)
    {
        // Example: host 200x100, image 400x400, margin 0 gives scale min(0.5, 0.25) = 0.25, so the
        // result is a 100x100 rect at (50, 0).
        var availW = Math.Max(1, hostW - margin * 2);
        var availH = Math.Max(1, hostH - margin * 2);
        // A degenerate image size returns the whole available area instead of dividing by zero.
        if (imageW < 1 || imageH < 1)
            return new Rect(margin, margin, availW, availH);
        var scale = Math.Min(availW / imageW, availH / imageH);
        var dispW = imageW * scale;
        var dispH = imageH * scale;
        return new Rect(
            margin + (availW - dispW) / 2,
            margin + (availH - dispH) / 2,
            dispW,
            dispH);
    }

    /// <summary>Ukuran WPF logo di canvas — 20% lebar artboard dikali skala (25–200%).</summary>
    public static double LogoDisplaySize(double artboardWidth, double placementScale, double minPx = 22)
    {
        // A scale of zero or less means 100%. Example: artboard 500 at 150% gives 500 × 0.20 × 1.5
        // = 150 px, but never less than minPx.
        double scale = placementScale <= 0 ? 100 : placementScale;
        scale = Math.Clamp(scale, 25, 200);
        double w = artboardWidth * 0.20 * (scale / 100.0);
        return Math.Max(minPx, w);
    }

    /// <summary>Muat bitmap logo (opsional dengan cache bust) lalu crop ke area opak.</summary>
    public static BitmapSource? LoadLogoBitmap(string? url, int decodeWidth = 512, string? cacheBust = null)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var src = string.IsNullOrWhiteSpace(cacheBust) ? url : WithCacheBust(url, cacheBust);
        var bmp = LoadBitmap(src, decodeWidth);
        // The crop runs again on every call; only the uncropped bitmap is cached.
        return bmp is null ? null : CropToOpaque(bmp, 10, 2);
    }

    /// <summary>Rasio lebar/tinggi piksel bitmap (1 bila tinggi 0).</summary>
    public static double BitmapAspectWh(BitmapSource bmp)
    {
        if (bmp.PixelHeight <= 0) return 1;
        return bmp.PixelWidth / (double)bmp.PixelHeight;
    }

    /// <summary>
    /// Lebar &amp; tinggi tampil di canvas (WPF). Aspek mengikuti <see cref="SpkDesignPlacement.IsAspectLocked"/>.
    /// </summary>
    public static (double W, double H) LogoDisplaySizeXy(double artboardWidth, SpkDesignPlacement place, double contentAspectWh = 1.0, double minPx = 22)
    {
        // Aspects of 0.05 or below are treated as square, to avoid enormous heights.
        double aspect = contentAspectWh > 0.05 ? contentAspectWh : 1.0;
        double sx = place.EffectiveScaleX <= 0 ? 100 : place.EffectiveScaleX;
        // This uses a 10–300% clamp, wider than the 25–200% used by LogoDisplaySize and
        // LogoScaleToCm.
        double contentW = Math.Max(1, artboardWidth * 0.20 * (Math.Clamp(sx, 10, 300) / 100.0));
        if (place.IsAspectLocked)
        {
            // Example: artboard 500 at 100% gives width 100; with a content aspect of 2 the locked
            // height is 50.
            double h = Math.Max(1, contentW / aspect);
            return (contentW, h);
        }
        double sy = place.EffectiveScaleY <= 0 ? 100 : place.EffectiveScaleY;
        double hFree = Math.Max(1, artboardWidth * 0.20 * (Math.Clamp(sy, 10, 300) / 100.0));
        return (contentW, hFree);
    }

    /// <summary>25–200% → cm (0 = 100%), artboard kaos 40 cm.</summary>
    public static double LogoScaleToCm(double placementScale)
    {
        double s = placementScale <= 0 ? 100 : Math.Clamp(placementScale, 25, 200);
        // Example: 100% gives 0.20 × 40 = 8.0 cm, and 150% gives 12.0 cm.
        return Math.Round((s / 100.0) * 0.20 * GarmentChestCm, 1);
    }

    /// <summary>cm → persen tampil; 8 cm = 100%.</summary>
    public static double LogoCmToScale(double cm)
        => Math.Clamp(Math.Round(cm / 8.0 * 100, 0), 25, 200);

    /// <summary>Rasio isi logo (crop opak / alpha threshold).</summary>
    public static double ContentAspectWh(BitmapSource bmp, byte alphaThreshold = 10)
    {
        if (bmp is null) return 1;
        var r = OpaqueBounds(bmp, alphaThreshold);
        // Example: an opaque region of 200x50 gives 4.0. When OpaqueBounds finds no opaque pixel,
        // it returns the full image, so this gives the image's own aspect.
        if (r.Width < 1 || r.Height < 1) return 1;
        return r.Width / (double)r.Height;
    }

    public static BitmapSource CropToOpaque(BitmapSource src, byte alphaThreshold = 10, int pad = 2)
    {
        var r = OpaqueBounds(src, alphaThreshold);
        // Example: bounds (10, 5, 50, 40) with pad 2 in a 100x100 image crop to (8, 3, 54, 44);
        // the Min calls keep the padded rect inside the source.
        if (r.Width < 2 || r.Height < 2) return src;
        var x = Math.Max(0, r.X - pad);
        var y = Math.Max(0, r.Y - pad);
        var w = Math.Min(src.PixelWidth - x, r.Width + pad * 2);
        var h = Math.Min(src.PixelHeight - y, r.Height + pad * 2);
        if (w < 2 || h < 2) return src;
        try
        {
            var cropped = new CroppedBitmap(src, new Int32Rect(x, y, w, h));
            if (cropped.CanFreeze) cropped.Freeze();
            return cropped;
        }
        catch
        {
            return src;
        }
    }

    public static Int32Rect OpaqueBounds(BitmapSource src, byte alphaThreshold = 10)
    {
        BitmapSource work = src;
        if (src.Format != PixelFormats.Bgra32)
        {
            // Converting to Bgra32 guarantees four bytes per pixel, with alpha at offset 3, which
            // the scan below relies on.
            work = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            if (work.CanFreeze) work.Freeze();
        }

        var w = work.PixelWidth;
        var h = work.PixelHeight;
        var stride = w * 4;
        var pixels = new byte[stride * h];
        work.CopyPixels(pixels, stride, 0);

        int minX = w, minY = h, maxX = -1, maxY = -1;
        for (var y = 0; y < h; y++)
        {
            var row = y * stride;
            for (var x = 0; x < w; x++)
            {
                var a = pixels[row + x * 4 + 3];
                // Only alpha strictly above the threshold counts as opaque, so near-transparent
                // fringe pixels are ignored.
                if (a <= alphaThreshold) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        // No opaque pixel leaves max below min, and then the whole image is returned rather than
        // an empty rect.
        if (maxX < minX || maxY < minY)
            return new Int32Rect(0, 0, w, h);

        return new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    /// <summary>
    /// Posisi top-left logo di canvas WPF relatif terhadap artboard (persen dari area artboard saja).
    /// </summary>
    public static Point LogoTopLeft(Rect artboard, double xPercent, double yPercent, double size)
        => LogoTopLeft(artboard, xPercent, yPercent, size, size);

    public static Point LogoTopLeft(Rect artboard, double xPercent, double yPercent, double width, double height)
    {
        // The percent values place the logo's centre, so half the size is subtracted. Example:
        // artboard (10, 20, 400, 500) at 50%, 25% with size 100x60 gives (160, 115).
        var x = artboard.X + (xPercent / 100.0) * artboard.Width - width / 2;
        var y = artboard.Y + (yPercent / 100.0) * artboard.Height - height / 2;
        return new Point(x, y);
    }

    private static string CacheKey(string abs, int? decodeWidth, bool preferPortrait)
        => abs + "|" + (decodeWidth?.ToString() ?? "full") + (preferPortrait ? "|p" : "");

    private static BitmapSource? Decode(byte[] bytes, int? decodeWidth, bool preferPortrait = false)
    {
        using var ms = new MemoryStream(bytes);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.StreamSource = ms;
        // OnLoad reads the whole stream during EndInit, which is why the MemoryStream can be
        // disposed when this method returns.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        if (decodeWidth is > 0)
            bmp.DecodePixelWidth = decodeWidth.Value;
        bmp.EndInit();
        // Freezing makes the bitmap usable from threads other than the one that decoded it.
        if (bmp.CanFreeze) bmp.Freeze();

        var orient = JpegExifOrientation.Read(bytes);
        var oriented = ApplyExif(bmp, orient);
        return preferPortrait ? EnsurePortrait(oriented) : oriented;
    }

    private static BitmapSource ApplyExif(BitmapSource source, int orientation)
    {
        // Values follow the EXIF orientation tag; 1 and any unknown value leave the image
        // unchanged.
        Transform? transform = orientation switch
        {
            2 => new ScaleTransform(-1, 1, 0.5, 0.5),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1, 0.5, 0.5),
            5 => new TransformGroup
            {
                Children =
                {
                    new RotateTransform(90),
                    new ScaleTransform(-1, 1, 0.5, 0.5),
                },
            },
            6 => new RotateTransform(90),
            7 => new TransformGroup
            {
                Children =
                {
                    new RotateTransform(270),
                    new ScaleTransform(-1, 1, 0.5, 0.5),
                },
            },
            8 => new RotateTransform(270),
            _ => null,
        };
        if (transform is null) return source;
        var tb = new TransformedBitmap(source, transform);
        tb.Freeze();
        return tb;
    }

    private static BitmapSource EnsurePortrait(BitmapSource source)
    {
        // Square and portrait images pass through unchanged; for example, 400x300 is rotated 90°
        // to 300x400.
        if (source.PixelHeight >= source.PixelWidth) return source;
        var rotated = new TransformedBitmap(source, new RotateTransform(90));
        rotated.Freeze();
        return rotated;
    }

    /// <summary>
    /// Muat bitmap katalog untuk thumbnail — landscape diputar ke potrait.
    /// </summary>
    public static BitmapSource? LoadCatalogThumbRaw(string? url, int decodeWidth = 280, bool allowNetwork = true)
        => LoadBitmap(url, decodeWidth, allowNetwork, preferPortrait: true);

    public static string CatalogThumbCacheKey(string? url, int canvasWidth, int canvasHeight)
    {
        if (string.IsNullOrWhiteSpace(url)) return string.Empty;
        var abs = AbsoluteUrl(url);
        return CacheKey(abs, canvasWidth, preferPortrait: true) + $"|cv{canvasWidth}x{canvasHeight}";
    }

    public static BitmapSource? TryGetMemoryCachedCatalogThumb(string? url, int canvasWidth = 280, int canvasHeight = 360)
    {
        var key = CatalogThumbCacheKey(url, canvasWidth, canvasHeight);
        if (key.Length == 0) return null;
        lock (Gate)
        {
            return Cache.TryGetValue(key, out var cached) ? cached : null;
        }
    }

    public static void StoreCatalogThumbCache(string? url, int canvasWidth, int canvasHeight, BitmapSource fitted)
    {
        var key = CatalogThumbCacheKey(url, canvasWidth, canvasHeight);
        if (key.Length == 0) return;
        lock (Gate)
        {
            Cache[key] = fitted;
        }
    }

    /// <summary>
    /// Cover / letterbox cepat — dipanggil dari thread background.
    /// </summary>
    public static BitmapSource FitToCanvas(BitmapSource source, int canvasWidth, int canvasHeight, bool cover = true)
    {
        // An exact size match skips rendering and returns the same instance.
        if (source.PixelWidth == canvasWidth && source.PixelHeight == canvasHeight)
            return source;

        try
        {
            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)),
                    null,
                    new Rect(0, 0, canvasWidth, canvasHeight));

                Rect target;
                if (cover)
                {
                    // Cover scales by the larger ratio so the canvas is filled, and the overflow
                    // is cropped. Example: 400x200 into 280x360 gives scale 1.8, so the image is
                    // 720x360 at (-220, 0).
                    var scale = Math.Max(
                        canvasWidth / (double)Math.Max(1, source.PixelWidth),
                        canvasHeight / (double)Math.Max(1, source.PixelHeight));
                    var dw = source.PixelWidth * scale;
                    var dh = source.PixelHeight * scale;
                    target = new Rect((canvasWidth - dw) / 2, (canvasHeight - dh) / 2, dw, dh);
                }
                else
                {
                    // Letterbox mode fits the whole image, and the light fill drawn above shows in
                    // the bands around it.
                    target = Letterbox(canvasWidth, canvasHeight, source.PixelWidth, source.PixelHeight);
                }

                dc.DrawImage(source, target);
            }

            // At 96 DPI, device-independent units equal pixels, so the canvas size is also the
            // pixel size.
            var rtb = new RenderTargetBitmap(canvasWidth, canvasHeight, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(visual);
            rtb.Freeze();
            return rtb;
        }
        catch
        {
            return source;
        }
    }

    /// <summary>Decode bytes JPEG/PNG ke BitmapImage (thread background — jangan sentuh UI).</summary>
    public static BitmapSource? DecodeFrozen(byte[] bytes, int? decodeWidth = null, bool preferPortrait = false)
    {
        // Unlike Decode, every failure here becomes null instead of an exception.
        try { return Decode(bytes, decodeWidth, preferPortrait); }
        catch { return null; }
    }
}
