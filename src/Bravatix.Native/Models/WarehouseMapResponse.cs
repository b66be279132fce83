/*
 * Describes a warehouse floor-map payload: an optional map, racks with position, size, rotation,
 * colour, levels and products, free shapes and an edit flag. It also holds slot layouts for rack
 * models and a list of models. Rack defaults fill in only when their keys are absent.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class WarehouseMapResponse
{
    /// <summary>
    /// Nullable: an absent or null value leaves Map null, unlike Racks and Shapes, which start
    /// empty.
    /// </summary>
    [JsonPropertyName("map")]
    public WarehouseMapDto? Map { get; set; }

    [JsonPropertyName("racks")]
    public List<WarehouseRackDto> Racks { get; set; } = new();

    [JsonPropertyName("shapes")]
    public List<WarehouseShapeDto> Shapes { get; set; } = new();

    [JsonPropertyName("can_edit")]
    public bool CanEdit { get; set; }
}

public sealed class WarehouseRackDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("x_m")]
    public double XM { get; set; }

    [JsonPropertyName("y_m")]
    public double YM { get; set; }

    /// <summary>
    /// WidthM and DepthM default to 1.2 and 0.6, so a rack without size keys still has a nonzero
    /// footprint.
    /// </summary>
    [JsonPropertyName("width_m")]
    public double WidthM { get; set; } = 1.2;

    [JsonPropertyName("depth_m")]
    public double DepthM { get; set; } = 0.6;

    [JsonPropertyName("rotation_deg")]
    public int RotationDeg { get; set; }

    /// <summary>
    /// Nullable with a default: an absent key keeps the default string, but an explicit JSON null
    /// replaces it with null.
    /// </summary>
    [JsonPropertyName("color")]
    public string? Color { get; set; } = "#0F766E";

    [JsonPropertyName("levels")]
    public int Levels { get; set; } = 1;

    [JsonPropertyName("row_count")]
    public int RowCount { get; set; } = 1;

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>
    /// RackModelId and RackModel are read independently, so an id can arrive while the nested model
    /// stays null.
    /// </summary>
    [JsonPropertyName("rack_model_id")]
    public long? RackModelId { get; set; }

    [JsonPropertyName("rack_model")]
    public WarehouseRackModelDto? RackModel { get; set; }

    [JsonPropertyName("products")]
    public List<WarehouseRackProductDto> Products { get; set; } = new();
}

public sealed class WarehouseRackModelSlotsDto
{
    /// <summary>
    /// The defaults of 1024 and 932 apply only when the design size keys are absent.
    /// </summary>
    [JsonPropertyName("design_w")]
    public double DesignW { get; set; } = 1024;

    [JsonPropertyName("design_h")]
    public double DesignH { get; set; } = 932;

    [JsonPropertyName("cells")]
    public List<WarehouseRackModelSlotCellDto> Cells { get; set; } = new();
}

public sealed class WarehouseRackModelsResponse
{
    [JsonPropertyName("models")]
    public List<WarehouseRackModelDto> Models { get; set; } = new();

    [JsonPropertyName("can_edit")]
    public bool CanEdit { get; set; }
}
