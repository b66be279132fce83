/*
 * Plain data shapes that System.Text.Json fills from snake_case keys through JsonPropertyName,
 * covering warehouse outbound invoices and line events, stock transfer list, create, search and
 * filter responses, branches, variant stock and work status counts and timelines. Collection and
 * step properties start as new instances, so a missing key leaves them empty rather than null. A
 * few computed properties turn the loaded values into display text or WPF visibility for binding.
 * The last class has no JSON mapping; it is a WPF row filled in code, carrying its own brushes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace Bravatix.Native.Models;

/// <summary>
/// One outbound row per invoice; SaleId and PickedAt are nullable, so an absent or null key leaves
/// them null and readers must check before use.
/// </summary>
public sealed class WarehouseOutboundInvoiceRow
{
    [JsonPropertyName("sale_id")]
    public int? SaleId { get; set; }

    [JsonPropertyName("invoice")]
    public string? Invoice { get; set; }

    [JsonPropertyName("customer")]
    public string? Customer { get; set; }

    /// <summary>
    /// Qty is a non-nullable decimal: a missing key yields 0, while an explicit JSON null makes
    /// deserialization throw.
    /// </summary>
    [JsonPropertyName("qty")]
    public decimal Qty { get; set; }

    [JsonPropertyName("sold_by")]
    public string? SoldBy { get; set; }

    [JsonPropertyName("picked_by")]
    public string? PickedBy { get; set; }

    [JsonPropertyName("picked_at")]
    public DateTimeOffset? PickedAt { get; set; }
}

/// <summary>
/// Per-line counterpart of the invoice row; LineId is a plain int, so a payload without line_id
/// deserializes with LineId 0.
/// </summary>
public sealed class WarehouseOutboundEventRow
{
    [JsonPropertyName("line_id")]
    public int LineId { get; set; }

    [JsonPropertyName("sale_id")]
    public int? SaleId { get; set; }

    [JsonPropertyName("invoice")]
    public string? Invoice { get; set; }

    [JsonPropertyName("customer")]
    public string? Customer { get; set; }

    [JsonPropertyName("product")]
    public string? Product { get; set; }

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("qty")]
    public decimal Qty { get; set; }

    [JsonPropertyName("sold_by")]
    public string? SoldBy { get; set; }

    [JsonPropertyName("picked_by")]
    public string? PickedBy { get; set; }

    [JsonPropertyName("picked_at")]
    public DateTimeOffset? PickedAt { get; set; }
}

public sealed class StockTransferListResponse
{
    /// <summary>
    /// Both lists start empty, so an absent key still gives callers an empty list to iterate.
    /// </summary>
    [JsonPropertyName("items")]
    public List<StockTransferDto> Items { get; set; } = new();

    [JsonPropertyName("branches")]
    public List<StockBranchDto> Branches { get; set; } = new();
}

public sealed class StockTransferCreateResponse
{
    /// <summary>
    /// Stays null when the response omits the transfer, so callers check it before reading fields.
    /// </summary>
    [JsonPropertyName("transfer")]
    public StockTransferDto? Transfer { get; set; }
}

public sealed class StockTransferSearchResponse
{
    [JsonPropertyName("items")]
    public List<StockTransferSearchItem> Items { get; set; } = new();
}

public sealed class StockTransferFiltersResponse
{
    [JsonPropertyName("produk_categories")]
    public List<PosCategoryFilter> ProdukCategories { get; set; } = new();

    [JsonPropertyName("jasa_groups")]
    public List<PosJasaGroupFilter> JasaGroups { get; set; } = new();
}

public sealed class StockTransferVariantOption
{
    [JsonPropertyName("product_variant_id")]
    public int ProductVariantId { get; set; }

    [JsonPropertyName("size")]
    public string? Size { get; set; }

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("available")]
    public decimal Available { get; set; }
}

public sealed class StockBranchListResponse
{
    [JsonPropertyName("items")]
    public List<StockBranchDto> Items { get; set; } = new();
}

public sealed class StockBranchMutationResponse
{
    [JsonPropertyName("branch")]
    public StockBranchDto? Branch { get; set; }
}

public sealed class StockItemDto
{
    [JsonPropertyName("item_id")]
    public int ItemId { get; set; }

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("item_type")]
    public string ItemType { get; set; } = string.Empty;

    [JsonPropertyName("stock")]
    public decimal Stock { get; set; }

    /// <summary>
    /// Worked example with en-US culture: Label "Shirt · Red", ItemType "product", Stock 1234.4
    /// gives "Shirt, Red (product), stok 1,234"; N0 rounds to whole units and follows the current
    /// culture's separators.
    /// </summary>
    public string DisplayTitle =>
        $"{CleanLabel} ({ItemType}), stok {Stock:N0}";

    /// <summary>
    /// A null Label becomes empty, and only the exact " · " sequence, spaces included, is replaced
    /// by ", ".
    /// </summary>
    private string CleanLabel => (Label ?? string.Empty).Replace(" · ", ", ");
}

/// <summary>
/// Each count maps to its own key; nothing here ties All to the sum of the others.
/// </summary>
public sealed class WorkStatusCounts
{
    [JsonPropertyName("all")]
    public int All { get; set; }

    [JsonPropertyName("active")]
    public int Active { get; set; }

    [JsonPropertyName("studio")]
    public int Studio { get; set; }

    [JsonPropertyName("design")]
    public int Design { get; set; }

    [JsonPropertyName("production")]
    public int Production { get; set; }

    [JsonPropertyName("warehouse")]
    public int Warehouse { get; set; }

    [JsonPropertyName("shipping")]
    public int Shipping { get; set; }

    [JsonPropertyName("logistics")]
    public int Logistics { get; set; }

    [JsonPropertyName("done")]
    public int Done { get; set; }
}

public sealed class WorkStatusParallel
{
    /// <summary>
    /// Both steps are built up front, so Timeline.Parallel.Warehouse can be read without null
    /// checks when the key is absent.
    /// </summary>
    [JsonPropertyName("warehouse")]
    public WorkStatusStep Warehouse { get; set; } = new();

    [JsonPropertyName("design")]
    public WorkStatusStep Design { get; set; } = new();
}

public sealed class WorkStatusTimeline
{
    [JsonPropertyName("sales")]
    public WorkStatusStep Sales { get; set; } = new();

    [JsonPropertyName("parallel")]
    public WorkStatusParallel Parallel { get; set; } = new();

    [JsonPropertyName("production")]
    public WorkStatusStep Production { get; set; } = new();

    [JsonPropertyName("shipping")]
    public WorkStatusStep Shipping { get; set; } = new();

    [JsonPropertyName("complete")]
    public WorkStatusStep Complete { get; set; } = new();
}

/// <summary>
/// Starts with placeholder handler and state text and white, black and gray brushes until code
/// overwrites them.
/// </summary>
public sealed class WorkStatusStepRow
{
    public string Label { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string HandlerName { get; set; } = "Belum ada";
    public string AtLabel { get; set; } = string.Empty;
    public string StateLabel { get; set; } = "Menunggu";
    public Brush RowBackground { get; set; } = Brushes.White;
    public Brush RowForeground { get; set; } = Brushes.Black;
    public Brush RowBorder { get; set; } = Brushes.Gray;

    /// <summary>
    /// Computed on each read and the class raises no change notifications, so Detail should be set
    /// before the row is bound; whitespace-only text counts as empty.
    /// </summary>
    public Visibility DetailVisibility =>
        string.IsNullOrWhiteSpace(Detail) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Hides the timestamp line when AtLabel is null, empty or only whitespace.
    /// </summary>
    public Visibility AtVisibility =>
        string.IsNullOrWhiteSpace(AtLabel) ? Visibility.Collapsed : Visibility.Visible;
}
