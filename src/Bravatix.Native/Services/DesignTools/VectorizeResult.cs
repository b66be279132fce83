namespace Bravatix.Native.Services.DesignTools;

public sealed class VectorizeResult
{
    /// <summary>
    /// Required, so every result carries an SVG path, while the other output paths may stay null.
    /// </summary>
    public required string SvgPath { get; init; }

    /// <summary>PNG sementara hasil rasterisasi SVG (preview / gabung ke list image).</summary>
    public string? PreviewPngPath { get; init; }

    /// <summary>PDF vector dari SVG (dokumen mentah, editor milih Pindai vs Vektor).</summary>
    public string? PdfPath { get; init; }

    /// <summary>EPS vector (Illustrator-style), lengkap per halaman untuk multi-crop dokumen.</summary>
    public string? EpsPath { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>
    /// Reads "VTracer" unless the creator sets another engine name.
    /// </summary>
    public string Engine { get; init; } = "VTracer";
}
