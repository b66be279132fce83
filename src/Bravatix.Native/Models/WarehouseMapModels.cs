/*
 * Describes a warehouse layout: the map's size in metres, free shapes placed on it, products held
 * on a rack with optional slot positions, and rack models with their slot geometry. Immutable
 * request records carry the values sent when saving a map, rack or shape. Property defaults fill
 * in for missing keys: a 20 × 12 × 5 m map, 1 × 1 m shapes of kind "rect", and single-level,
 * single-row rack models. WarehouseViewMode lists the modes of the warehouse module.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class WarehouseMapDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Width, depth and height are in metres. A map payload that omits them falls back to 20 × 12 ×
    /// 5.
    /// </summary>
    [JsonPropertyName("width_m")]
    public double WidthM { get; set; } = 20;

    [JsonPropertyName("depth_m")]
    public double DepthM { get; set; } = 12;

    [JsonPropertyName("height_m")]
    public double HeightM { get; set; } = 5;
}

public sealed class WarehouseShapeDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "rect";

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("x_m")]
    public double XM { get; set; }

    [JsonPropertyName("y_m")]
    public double YM { get; set; }

    [JsonPropertyName("width_m")]
    public double WidthM { get; set; } = 1;

    [JsonPropertyName("depth_m")]
    public double DepthM { get; set; } = 1;

    [JsonPropertyName("rotation_deg")]
    public int RotationDeg { get; set; }

    /// <summary>
    /// Color has a default hex value but is nullable, so an explicit JSON null still clears it.
    /// </summary>
    [JsonPropertyName("color")]
    public string? Color { get; set; } = "#111827";

    /// <summary>Nama yang tampil di daftar bentuk: label, atau jenis bentuknya.</summary>
    [JsonIgnore]
    public string Caption => !string.IsNullOrWhiteSpace(Label)
        ? Label.Trim()
        : Kind switch
        {
            "wall" => "Dinding",
            "stairs" => "Tangga",
            "door" => "Pintu",
            "zone" => "Zona",
            "line" => "Tulisan",
            "pillar" => "Tiang",
            "circle" => "Lingkaran",
            "triangle" => "Segitiga",
            _ => "Bentuk",
        };

    /// <summary>
    /// List controls that show an item through ToString display Caption: the trimmed label, or a
    /// name for the kind. Kinds not in the switch, including the default "rect", fall to the
    /// generic name.
    /// </summary>
    public override string ToString() => Caption;
}

public sealed class WarehouseRackProductDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("barcode")]
    public string? Barcode { get; set; }

    [JsonPropertyName("style")]
    public string? Style { get; set; }

    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("stock")]
    public double Stock { get; set; }

    /// <summary>
    /// SlotLevel and SlotRow are nullable. A product without slot keys therefore has no slot
    /// position, rather than being placed at level 0, row 0.
    /// </summary>
    [JsonPropertyName("slot_level")]
    public int? SlotLevel { get; set; }

    [JsonPropertyName("slot_row")]
    public int? SlotRow { get; set; }

    [JsonPropertyName("size_stocks")]
    public List<PosCatalogSizeStock> SizeStocks { get; set; } = new();
}

public sealed class WarehouseRackModelDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>"kotak" atau "gantungan".</summary>
    [JsonPropertyName("face")]
    public string Face { get; set; } = "kotak";

    /// <summary>
    /// Levels and RowCount default to 1, so a model missing them is treated as a single cell.
    /// </summary>
    [JsonPropertyName("levels")]
    public int Levels { get; set; } = 1;

    [JsonPropertyName("row_count")]
    public int RowCount { get; set; } = 1;

    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("is_builtin")]
    public bool IsBuiltin { get; set; }

    /// <summary>
    /// Slots may be null when the payload carries none, so readers must check it before use.
    /// </summary>
    [JsonPropertyName("slots")]
    public WarehouseRackModelSlotsDto? Slots { get; set; }
}

/// <summary>Satu kotak slot pada gambar model rak, dalam koordinat desain (piksel gambar).</summary>
public sealed class WarehouseRackModelSlotCellDto
{
    [JsonPropertyName("level")]
    public int Level { get; set; }

    [JsonPropertyName("row")]
    public int Row { get; set; }

    [JsonPropertyName("x")]
    public double X { get; set; }

    [JsonPropertyName("y")]
    public double Y { get; set; }

    [JsonPropertyName("w")]
    public double W { get; set; }

    [JsonPropertyName("h")]
    public double H { get; set; }
}

public sealed record WarehouseMapUpdateRequest(
    string Name,
    double WidthM,
    double DepthM,
    double HeightM);

/// <summary>
/// Positions and sizes are in metres, matching the _m keys of the map DTOs. Bays and Levels are
/// whole counts.
/// </summary>
public sealed record WarehouseRackRequest(
    string Code,
    string? Label,
    double XM,
    double YM,
    double WidthM,
    double DepthM,
    int Bays,
    int Levels,
    string? Color,
    string? Notes);

public sealed record WarehouseShapeRequest(
    string Kind,
    string? Label,
    double XM,
    double YM,
    double WidthM,
    double DepthM,
    int RotationDeg,
    string? Color)
{
    /// <summary>
    /// Chains to the primary constructor with RotationDeg fixed at 0. For example, new
    /// WarehouseShapeRequest("wall", null, 1, 2, 3, 0.2, color) sends an unrotated shape.
    /// </summary>
    public WarehouseShapeRequest(string kind, string? label, double xM, double yM, double widthM, double depthM, string? color)
        : this(kind, label, xM, yM, widthM, depthM, 0, color)
    {
    }
}

/// <summary>Mode tampilan modul gudang (WarehouseModuleView).</summary>
public enum WarehouseViewMode
{
    /// <summary>
    /// Members take the values 0 to 5 in declaration order, so inserting one in the middle shifts
    /// the numeric value of every member after it.
    /// </summary>
    Dashboard,
    Picking,
    History,
    Marketplace,
    StockControl,
    Receiving,
}
