namespace Bravatix.Native.Services.DesignTools;

/// <summary>Preset vektorisasi: umum, logo (warna datar), foto, atau hitam-putih.</summary>
public enum VectorizePresetKind
{
    /// <summary>
    /// Keep General first: as value 0 it is the default for an unassigned Preset, so reordering the
    /// members changes what a new VectorizeOptions uses.
    /// </summary>
    General,
    Logo,
    Photo,
    BlackWhite,
}

/// <summary>Tuning untuk VTracer + fallback (flag visioncortex).</summary>
public sealed class VectorizeOptions
{
    /// <summary>
    /// This has no initializer, so a new instance starts as General. This class enforces none of
    /// the ranges named in the summaries below, and out-of-range values pass through unchanged.
    /// </summary>
    public VectorizePresetKind Preset { get; set; }

    /// <summary>BW adaptif (watershed) untuk gambar hitam-putih.</summary>
    public bool AdaptiveBw { get; set; }

    /// <summary>Clustering: color-cluster | grayscale-cut | watershed (VTracer).</summary>
    public string Clustering { get; set; } = "color-cluster";

    /// <summary>Stacked (hole-friendly, Corel-like) or Cutout (layered objects).</summary>
    public string Hierarchical { get; set; } = "stacked";

    /// <summary>Vector curve fit mode: spline (default) or polygon.</summary>
    public string CurveMode { get; set; } = "spline";

    /// <summary>Remove speckles — higher = fewer paths (mirip FILTER_SPECKLE + RM_SMALL).</summary>
    public int FilterSpeckle { get; set; } = 4;

    /// <summary>Color precision 0–8 (palette quality vs jumlah warna).</summary>
    public int ColorPrecision { get; set; } = 6;

    /// <summary>Color layer gradient sensitivity 0–32 (lower = sharper edges).</summary>
    public int GradientStep { get; set; } = 16;

    /// <summary>Corner threshold — lower = more corner detail.</summary>
    public double Simplify { get; set; } = 1.2;

    /// <summary>Decimal precision 0–8 (Corel-like node precision; tinggi = lebih akurat, file lebih besar).</summary>
    public int PathPrecision { get; set; } = 2;

    /// <summary>Max jumlah warna aktif untuk preset Logo/General (1–64).</summary>
    public int MaxColors { get; set; } = 16;

    /// <summary>Optimization 0–5 — higher = smaller SVG (Corel: optimize path/polyline/segment).</summary>
    public int Optimize { get; set; } = 2;

    /// <summary>Kapasitas watershed untuk BW ketika AdaptiveBw / preset BW (50–255).</summary>
    public int WatershedDetail { get; set; } = 128;

    /// <summary>Threshold BW / grayscale-cut untuk preset BW & ekstrak hitam (0–255).</summary>
    public int BwThreshold { get; set; } = 128;

    /// <summary>Export PDF vector pairing SVG.</summary>
    public bool ExportPdf { get; set; } = true;

    /// <summary>PNG rasterisasi SVG untuk preview (sebelum Vectorr PDF–SVG).</summary>
    public bool ExportPngPreview { get; set; } = true;

    /// <summary>Export EPS vector pairing SVG.</summary>
    public bool ExportEps { get; set; } = true;

    /// <summary>Upscale AI (Real-ESRGAN) sebelum vektorisasi walau Vector Lab off—untuk foto kecil / artefak.</summary>
    public bool PreUpscaleAi { get; set; } = true;

    /// <summary>Target sisi panjang piksel setelah pre-upscale (min ~1280 jika diijinkan).</summary>
    public int PreUpscaleLongestEdge { get; set; } = 2560;

    /// <summary>Logo/General: bersihkan blok warna mekanis dari AI (flood fill → matte → reassign).</summary>
    public bool CleanFlatEdges { get; set; } = true;
}
