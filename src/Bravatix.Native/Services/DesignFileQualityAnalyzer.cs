/*
 * Checks design files before upload and turns each into a report with a verdict, a summary,
 * reasons and tips. Analyze routes by extension: a missing file is Bad, a listed vector extension
 * is Good without being opened, and an unlisted extension is Unknown. Raster files are opened with
 * SkiaSharp for pixel size and alpha, while ReadDpi reads DPI straight from PNG or JPEG header
 * bytes. Judge scores the raster report by longest edge, DPI and JPEG bytes per pixel, and returns
 * a new report. AnalyzeMany runs Analyze per path and sums up the batch by its most severe
 * verdict.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace Bravatix.Native.Services;

/// <summary>Hasil cek kualitas satu file desain.</summary>
public enum DesignFileVerdict
{
    Good,
    Warning,
    Bad,
    /// <summary>Format yang tidak bisa dicek penuh (mis. PSD, ZIP).</summary>
    Unknown,
}

/// <summary>Laporan kualitas satu file desain sebelum diunggah.</summary>
public sealed class DesignFileQualityReport
{
    public string FilePath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string Extension { get; init; } = string.Empty;
    public string FormatLabel { get; init; } = string.Empty;
    public long FileSizeBytes { get; init; }
    public bool IsImage { get; init; }
    public bool IsVector { get; init; }
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }
    public double DpiX { get; init; }
    public double DpiY { get; init; }
    /// <summary>DPI tidak tercatat di file (dianggap 72).</summary>
    public bool DpiMetadataMissing { get; init; }
    public int BitsPerPixel { get; init; }
    public bool HasAlpha { get; init; }
    /// <summary>
    /// Print sizes use pixel counts alone: pixels ÷ DPI × 2.54 cm, ignoring the file's own DpiX.
    /// For example, 3000 px gives 25.4 cm at 300 DPI and 50.8 cm at 150 DPI.
    /// </summary>
    public double PrintWidthCmAt300 => PixelWidth / 300.0 * 2.54;
    public double PrintHeightCmAt300 => PixelHeight / 300.0 * 2.54;
    public double PrintWidthCmAt150 => PixelWidth / 150.0 * 2.54;
    public double PrintHeightCmAt150 => PixelHeight / 150.0 * 2.54;
    public DesignFileVerdict Verdict { get; init; }
    public string Summary { get; init; } = string.Empty;
    public List<string> Reasons { get; init; } = [];
    public List<string> Tips { get; init; } = [];
}

/// <summary>Laporan beberapa file sekaligus.</summary>
public sealed class DesignFileQualityBatch
{
    public List<DesignFileQualityReport> Reports { get; init; } = [];
    public DesignFileVerdict WorstVerdict { get; init; }
    public string Headline { get; init; } = string.Empty;
}

/// <summary>
/// Cek cepat file desain (resolusi, DPI, format) sebelum diunggah ke produksi.
/// Acuan: ±300 DPI, logo ideal ≥ 1200 px sisi terpanjang.
/// </summary>
public static class DesignFileQualityAnalyzer
{
    /// <summary>
    /// In Judge, a longest edge below 600 px is Bad, 600–1199 px is Warning, and 1200 px or more
    /// passes the size check. The DPI rule only applies below twice the ideal, 2400 px.
    /// </summary>
    public const int IdealLongestEdgePx = 1200;
    public const int MinimumLongestEdgePx = 600;

    /// <summary>
    /// Used by FormatFileSize, so sizes print with the Indonesian decimal comma.
    /// </summary>
    private static readonly CultureInfo IdCulture = new("id-ID");

    /// <summary>
    /// Both lookups use OrdinalIgnoreCase, so ".PNG" and ".png" match alike. Judge detects JPEG by
    /// the exact label "JPEG", which .jpg and .jpeg share here.
    /// </summary>
    private static readonly Dictionary<string, string> RasterFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "PNG",
        [".jpg"] = "JPEG",
        [".jpeg"] = "JPEG",
        [".webp"] = "WebP",
        [".bmp"] = "BMP",
        [".gif"] = "GIF",
    };

    private static readonly Dictionary<string, string> VectorFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        [".svg"] = "SVG (vektor)",
        [".pdf"] = "PDF",
        [".ai"] = "Adobe Illustrator (vektor)",
        [".eps"] = "EPS (vektor)",
        [".cdr"] = "CorelDRAW (vektor)",
        [".dxf"] = "DXF (vektor)",
    };

    public static DesignFileQualityBatch AnalyzeMany(IEnumerable<string> paths)
    {
        // ToList forces every path to be analysed once, before the counts and ranking below read
        // the reports.
        var reports = paths.Select(Analyze).ToList();
        // Ranking uses Severity, in the order Bad > Warning > Unknown > Good, and an empty batch
        // counts as Unknown. For example, [Warning, Bad, Good] gives Bad with a headline counting
        // 1 of 3 files, and [Good, Unknown] gives the manual-check headline.
        var worst = reports.Count == 0
            ? DesignFileVerdict.Unknown
            : reports.Select(r => r.Verdict).OrderByDescending(Severity).First();
        var bad = reports.Count(r => r.Verdict == DesignFileVerdict.Bad);
        var warn = reports.Count(r => r.Verdict == DesignFileVerdict.Warning);
        var headline = worst switch
        {
            DesignFileVerdict.Bad => $"{bad} dari {reports.Count} file berisiko pecah saat dicetak. Minta file yang lebih besar bila bisa.",
            DesignFileVerdict.Warning => $"{warn} dari {reports.Count} file perlu dicek lagi sebelum dicetak besar.",
            DesignFileVerdict.Good => reports.Count == 1 ? "File siap dipakai untuk produksi." : $"Semua {reports.Count} file siap dipakai untuk produksi.",
            _ => "Sebagian file tidak bisa dicek otomatis. Pastikan manual sebelum diunggah.",
        };
        return new DesignFileQualityBatch { Reports = reports, WorstVerdict = worst, Headline = headline };
    }

    public static DesignFileQualityReport Analyze(string path)
    {
        // GetExtension includes the leading dot and returns an empty string when there is none.
        // That empty value matches neither dictionary.
        var ext = Path.GetExtension(path) ?? string.Empty;
        var name = Path.GetFileName(path);
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            return new DesignFileQualityReport
            {
                FilePath = path,
                FileName = name,
                Extension = ext,
                Verdict = DesignFileVerdict.Bad,
                Summary = "File tidak ditemukan.",
                Reasons = { "File tidak ada atau tidak bisa dibuka." },
            };
        }

        var size = info.Length;
        // Vector extensions are checked before raster ones. The verdict here rests on the
        // extension alone, since the file content is never read.
        if (VectorFormats.TryGetValue(ext, out var vectorLabel))
        {
            return new DesignFileQualityReport
            {
                FilePath = path,
                FileName = name,
                Extension = ext,
                FormatLabel = vectorLabel,
                FileSizeBytes = size,
                IsVector = true,
                Verdict = DesignFileVerdict.Good,
                Summary = "File vektor, aman diperbesar ke ukuran cetak apa pun.",
                Tips = ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                    ? ["Pastikan PDF berisi vektor, bukan hasil scan/foto."]
                    : [],
            };
        }

        // Unlisted extensions get an uppercase label without the dot, for example ".psd" becomes
        // "PSD". A file with no extension gets the no-extension label.
        if (!RasterFormats.TryGetValue(ext, out var rasterLabel))
        {
            return new DesignFileQualityReport
            {
                FilePath = path,
                FileName = name,
                Extension = ext,
                FormatLabel = string.IsNullOrWhiteSpace(ext) ? "Tanpa ekstensi" : ext.TrimStart('.').ToUpperInvariant(),
                FileSizeBytes = size,
                Verdict = DesignFileVerdict.Unknown,
                Summary = "Format ini tidak bisa dicek otomatis.",
                Tips = { "Buka file di aplikasi desain dan pastikan resolusinya cukup (±300 DPI)." },
            };
        }

        // The codec is disposed when the method returns. A null codec is reported as an unreadable
        // image.
        using var codec = SKCodec.Create(path);
        if (codec is null)
        {
            return new DesignFileQualityReport
            {
                FilePath = path,
                FileName = name,
                Extension = ext,
                FormatLabel = rasterLabel,
                FileSizeBytes = size,
                IsImage = true,
                Verdict = DesignFileVerdict.Bad,
                Summary = "Gambar rusak atau tidak bisa dibaca.",
                Reasons = { "File gambar tidak bisa dibuka." },
                Tips = { "Minta file ulang dari pelanggan / sales." },
            };
        }

        var width = codec.Info.Width;
        var height = codec.Info.Height;
        // Any alpha type other than Opaque counts as having alpha. BitsPerPixel comes from the
        // codec's decoded colour type, for example 4 bytes gives 32.
        var hasAlpha = codec.Info.AlphaType != SKAlphaType.Opaque;
        var bits = codec.Info.BytesPerPixel * 8;
        var (dpiX, dpiY) = ReadDpi(path, ext);
        // ReadDpi returns zeros when it finds no density. Both axes are then set to 72 and
        // flagged, which makes Judge skip its DPI rule.
        var dpiMissing = dpiX <= 0 || dpiY <= 0;
        if (dpiMissing)
        {
            dpiX = 72;
            dpiY = 72;
        }

        return Judge(new DesignFileQualityReport
        {
            FilePath = path,
            FileName = name,
            Extension = ext,
            FormatLabel = rasterLabel,
            FileSizeBytes = size,
            IsImage = true,
            PixelWidth = width,
            PixelHeight = height,
            DpiX = dpiX,
            DpiY = dpiY,
            DpiMetadataMissing = dpiMissing,
            BitsPerPixel = bits,
            HasAlpha = hasAlpha,
        });
    }

    /// <summary>Menilai laporan gambar raster dari ukuran piksel, DPI dan kompresi.</summary>
    public static DesignFileQualityReport Judge(DesignFileQualityReport r)
    {
        var reasons = new List<string>();
        var tips = new List<string>();
        var verdict = DesignFileVerdict.Good;
        var longest = Math.Max(r.PixelWidth, r.PixelHeight);

        if (longest < MinimumLongestEdgePx)
        {
            verdict = DesignFileVerdict.Bad;
            reasons.Add($"Sisi terpanjang hanya {longest} px (minimal {MinimumLongestEdgePx} px).");
            tips.Add("Minta file asli / resolusi lebih besar, atau gambar ulang (vektor).");
        }
        else if (longest < IdealLongestEdgePx)
        {
            verdict = DesignFileVerdict.Warning;
            reasons.Add($"Sisi terpanjang {longest} px, di bawah ideal {IdealLongestEdgePx} px.");
            tips.Add($"Aman untuk cetak kecil (±{r.PrintWidthCmAt300:0.#} × {r.PrintHeightCmAt300:0.#} cm @ 300 DPI).");
        }

        // The DPI rule only fires when the file records a density, DpiX is below 150, nothing has
        // failed yet, and the longest edge is under 2400 px. For example, 1500 px at 72 DPI
        // becomes Warning, while 3000 px at 72 DPI stays Good.
        if (!r.DpiMetadataMissing && r.DpiX < 150 && verdict == DesignFileVerdict.Good && longest < IdealLongestEdgePx * 2)
        {
            verdict = DesignFileVerdict.Warning;
            reasons.Add($"DPI file {r.DpiX:0}, rendah untuk cetak.");
            tips.Add("Atur ukuran cetak berdasarkan piksel, bukan DPI bawaan file.");
        }

        var isJpeg = r.FormatLabel == "JPEG";
        if (isJpeg && longest > 0)
        {
            // Bytes per pixel is the file size ÷ (width × height), computed in doubles, with
            // Max(1) guarding against zero. For example, 204800 bytes at 2000 × 1500 gives ≈
            // 0.068, below 0.08, so a Good verdict drops to Warning; a Bad verdict stays Bad.
            var bytesPerPixel = r.FileSizeBytes / (double)(Math.Max(1, r.PixelWidth) * (double)Math.Max(1, r.PixelHeight));
            if (bytesPerPixel < 0.08)
            {
                if (verdict == DesignFileVerdict.Good) verdict = DesignFileVerdict.Warning;
                reasons.Add("Kompresi JPEG tinggi (file sangat kecil), tepi bisa pecah/berbintik.");
                tips.Add("Minta file PNG atau JPEG kualitas tinggi (sering terkompres dari WhatsApp).");
            }

            // Added to every JPEG, whether or not the compression check fired.
            tips.Add("JPEG tidak punya transparansi; latar perlu dihapus bila desain tanpa background.");
        }

        var summary = verdict switch
        {
            DesignFileVerdict.Bad => "Resolusi terlalu kecil, hasil cetak akan pecah.",
            DesignFileVerdict.Warning => "Bisa dipakai, tapi cek ukuran cetaknya.",
            _ => $"Resolusi cukup untuk cetak ±{r.PrintWidthCmAt300:0.#} × {r.PrintHeightCmAt300:0.#} cm @ 300 DPI.",
        };

        // A new report is built because every property is init-only. All input fields are copied,
        // and the new verdict, summary, reasons and tips are added.
        return new DesignFileQualityReport
        {
            FilePath = r.FilePath,
            FileName = r.FileName,
            Extension = r.Extension,
            FormatLabel = r.FormatLabel,
            FileSizeBytes = r.FileSizeBytes,
            IsImage = r.IsImage,
            IsVector = r.IsVector,
            PixelWidth = r.PixelWidth,
            PixelHeight = r.PixelHeight,
            DpiX = r.DpiX,
            DpiY = r.DpiY,
            DpiMetadataMissing = r.DpiMetadataMissing,
            BitsPerPixel = r.BitsPerPixel,
            HasAlpha = r.HasAlpha,
            Verdict = verdict,
            Summary = summary,
            Reasons = reasons,
            Tips = tips,
        };
    }

    /// <summary>
    /// Uses binary steps of 1024. For example, 1536 bytes gives "1,5 KB", and 1048576 bytes gives
    /// "1 MB".
    /// </summary>
    public static string FormatFileSize(long bytes)
    {
        if (bytes < 1024) return bytes.ToString("N0", IdCulture) + " B";
        if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("0.#", IdCulture) + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / 1048576.0).ToString("0.#", IdCulture) + " MB";
        return (bytes / 1073741824.0).ToString("0.##", IdCulture) + " GB";
    }

    private static int Severity(DesignFileVerdict v) => v switch
    {
        DesignFileVerdict.Bad => 3,
        DesignFileVerdict.Warning => 2,
        DesignFileVerdict.Unknown => 1,
        _ => 0,
    };

    /// <summary>DPI dari chunk pHYs (PNG) atau header JFIF (JPEG); (0, 0) bila tidak ada.</summary>
    internal static (double X, double Y) ReadDpi(string path, string ext)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // Only the first 64 KB, or the whole file if smaller, is read. A density stored beyond
            // that returns zeros, and read bounds the parsing when the stream yields fewer bytes.
            var head = new byte[Math.Min(fs.Length, 64 * 1024)];
            var read = fs.Read(head, 0, head.Length);
            // Extensions other than PNG and JPEG fall through to zeros. WebP, BMP and GIF files
            // are therefore always treated as 72 DPI with no density recorded.
            if (ext.Equals(".png", StringComparison.OrdinalIgnoreCase))
                return ReadPngDpi(head, read);
            if (ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
                return ReadJfifDpi(head, read);
        }
        catch (IOException)
        {
        }

        return (0, 0);
    }

    private static (double, double) ReadPngDpi(byte[] b, int len)
    {
        // Skips the 8-byte PNG signature. Each chunk is a 4-byte big-endian length, a 4-byte type,
        // the data and a 4-byte CRC, hence the step of 12 + chunkLen.
        var pos = 8;
        while (pos + 8 <= len)
        {
            var chunkLen = (b[pos] << 24) | (b[pos + 1] << 16) | (b[pos + 2] << 8) | b[pos + 3];
            var type = System.Text.Encoding.ASCII.GetString(b, pos + 4, 4);
            // pHYs data is X and Y pixels per unit (4 bytes each) followed by a unit byte. The
            // check pos + 17 ≤ len keeps those 9 bytes inside the buffer. Unit 1 means metres, and
            // × 0.0254 gives pixels per inch, so 11811 px/m becomes ≈ 300 DPI.
            if (type == "pHYs" && pos + 17 <= len)
            {
                var px = (uint)((b[pos + 8] << 24) | (b[pos + 9] << 16) | (b[pos + 10] << 8) | b[pos + 11]);
                var py = (uint)((b[pos + 12] << 24) | (b[pos + 13] << 16) | (b[pos + 14] << 8) | b[pos + 15]);
                var unit = b[pos + 16];
                return unit == 1 ? (px * 0.0254, py * 0.0254) : (0, 0);
            }

            // The scan stops at image data or the end chunk, because PNG places pHYs before IDAT.
            // A length with the high bit set reads as negative and also stops the scan.
            if (type == "IDAT" || type == "IEND" || chunkLen < 0)
                break;
            pos += 12 + chunkLen;
        }

        return (0, 0);
    }

    private static (double, double) ReadJfifDpi(byte[] b, int len)
    {
        // Requires the start-of-image marker immediately followed by an APP0 segment. A JPEG whose
        // first segment is anything else returns zeros and is treated as 72 DPI.
        if (len < 20 || b[0] != 0xFF || b[1] != 0xD8) return (0, 0);
        if (b[2] != 0xFF || b[3] != 0xE0) return (0, 0);
        // After the "JFIF" identifier come the version, the density unit at byte 13, then
        // big-endian X and Y densities at bytes 14–17.
        if (b[6] != (byte)'J' || b[7] != (byte)'F' || b[8] != (byte)'I' || b[9] != (byte)'F') return (0, 0);
        var unit = b[13];
        double x = (b[14] << 8) | b[15];
        double y = (b[16] << 8) | b[17];
        // Unit 1 is dots per inch, and unit 2 is dots per centimetre, scaled by 2.54, so 118
        // dots/cm gives ≈ 299.7 DPI. Unit 0 only gives an aspect ratio and returns zeros.
        return unit switch
        {
            1 => (x, y),
            2 => (x * 2.54, y * 2.54),
            _ => (0, 0),
        };
    }
}
