/*
 * Holds data shapes for stock screens: stock-aging buckets with per-item idle details, branches,
 * inter-branch transfers with their lines, a paged product-picker response whose cards carry
 * variant options, and a flat search hit. Each serialized property is bound to a snake_case JSON
 * key through JsonPropertyName, so renaming a C# property leaves the wire format intact, while
 * changing an attribute string breaks binding. DraftLine carries no JSON attributes and holds a
 * client-side line with its quantity ceiling. Aging quantities use double, while transfer
 * quantities use decimal.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

// ---------------------------------------------------------------- Umur stok

public sealed class StockAgingBucket
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("units")]
    public int Units { get; set; }

    [JsonPropertyName("qty")]
    public double Qty { get; set; }

    /// <summary>
    /// Value is nullable, so a missing or null "value" key gives null rather than 0. That keeps a
    /// bucket with no valuation distinct from one valued at zero.
    /// </summary>
    [JsonPropertyName("value")]
    public double? Value { get; set; }
}

public sealed class StockAgingItem
{
    [JsonPropertyName("product_id")]
    public int ProductId { get; set; }

    /// <summary>
    /// A null VariantId means the payload carried no variant id for this row. Product-level rows
    /// are therefore told apart from variant rows by this field alone.
    /// </summary>
    [JsonPropertyName("variant_id")]
    public int? VariantId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("size_label")]
    public string? SizeLabel { get; set; }

    [JsonPropertyName("location")]
    public string? Location { get; set; }

    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("stock")]
    public double Stock { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [JsonPropertyName("bucket")]
    public string? Bucket { get; set; }

    /// <summary>
    /// IdleDays is a plain int, so an absent key reads as 0, the same as zero idle days. NeverSold
    /// is the separate flag that marks items with no sale.
    /// </summary>
    [JsonPropertyName("idle_days")]
    public int IdleDays { get; set; }

    [JsonPropertyName("idle_label")]
    public string? IdleLabel { get; set; }

    [JsonPropertyName("idle_hint")]
    public string? IdleHint { get; set; }

    [JsonPropertyName("never_sold")]
    public bool NeverSold { get; set; }

    [JsonPropertyName("last_sold_label")]
    public string? LastSoldLabel { get; set; }

    [JsonPropertyName("last_received_label")]
    public string? LastReceivedLabel { get; set; }
}

// ---------------------------------------------------------------- Transfer stok antar gudang

public sealed class StockBranchDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("address")]
    public string? Address { get; set; }

    [JsonPropertyName("is_main")]
    public bool IsMain { get; set; }

    /// <summary>
    /// IsActive defaults to true, so a branch payload without "is_active" deserializes as active.
    /// IsMain defaults to false.
    /// </summary>
    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; } = true;
}

public sealed class StockTransferDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("number")]
    public string? Number { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("status_label")]
    public string? StatusLabel { get; set; }

    [JsonPropertyName("from_branch")]
    public string? FromBranch { get; set; }

    [JsonPropertyName("to_branch")]
    public string? ToBranch { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("created_by")]
    public string? CreatedBy { get; set; }

    /// <summary>
    /// CreatedAt and CompletedAt stay as the raw strings received. No date parsing happens here, so
    /// any formatting or ordering by time is left to the consumer.
    /// </summary>
    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }

    [JsonPropertyName("completed_at")]
    public string? CompletedAt { get; set; }

    /// <summary>
    /// The initializer means a payload with no "items" key still yields an empty, non-null list.
    /// </summary>
    [JsonPropertyName("items")]
    public List<StockTransferItemDto> Items { get; set; } = new();
}

public sealed class StockTransferItemDto
{
    [JsonPropertyName("product_id")]
    public int ProductId { get; set; }

    [JsonPropertyName("product_variant_id")]
    public int? ProductVariantId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    /// <summary>
    /// Qty is decimal, unlike the double quantities of the aging models, so values moving between
    /// the two need an explicit conversion.
    /// </summary>
    [JsonPropertyName("qty")]
    public decimal Qty { get; set; }
}

public sealed class StockTransferProductsResponse
{
    [JsonPropertyName("items")]
    public List<StockTransferProductCard> Items { get; set; } = new();

    /// <summary>
    /// Page and LastPage default to 1, so a response without paging keys reads as page 1 of 1.
    /// Total stays 0.
    /// </summary>
    [JsonPropertyName("page")]
    public int Page { get; set; } = 1;

    [JsonPropertyName("last_page")]
    public int LastPage { get; set; } = 1;

    [JsonPropertyName("total")]
    public int Total { get; set; }
}

public sealed class StockTransferProductCard
{
    [JsonPropertyName("product_id")]
    public int ProductId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("is_jasa")]
    public bool IsJasa { get; set; }

    /// <summary>
    /// Available is decimal, matching DraftLine.Qty and DraftLine.MaxQty.
    /// </summary>
    [JsonPropertyName("available")]
    public decimal Available { get; set; }

    /// <summary>
    /// Starts empty, so a card without a "variants" key still enumerates safely as having no
    /// options.
    /// </summary>
    [JsonPropertyName("variants")]
    public List<StockTransferVariantOption> Variants { get; set; } = new();
}

public sealed class StockTransferSearchItem
{
    [JsonPropertyName("product_id")]
    public int ProductId { get; set; }

    [JsonPropertyName("product_variant_id")]
    public int? ProductVariantId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [JsonPropertyName("available")]
    public decimal Available { get; set; }
}

/// <summary>Satu baris daftar transfer (atau daftar pilih opname) sebelum dikirim.</summary>
public sealed class DraftLine
{
    public int ProductId { get; set; }
    public int? ProductVariantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Sku { get; set; }
    public string? Unit { get; set; }
    /// <summary>
    /// MaxQty has the same decimal type as Qty and as the Available values on cards and search
    /// hits. A line's ceiling can therefore be filled straight from those without conversion.
    /// </summary>
    public decimal Qty { get; set; }
    public decimal MaxQty { get; set; }
    public string? ImageUrl { get; set; }
}
