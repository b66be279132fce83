using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;
using Bravatix.Native.Models;
using ZXing;
using ZXing.Common;

namespace Bravatix.Native.Services.DesignTools;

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
