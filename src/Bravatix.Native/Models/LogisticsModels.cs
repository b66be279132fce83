/*
 * Holds the data shapes for the logistics and purchasing endpoints, mapped to snake_case JSON keys
 * through System.Text.Json attributes. Response classes carry dashboard stats, warehouse queue
 * notes, stock-opname sessions and purchase-order history. Request classes carry what the client
 * posts for PO metadata, planning, approval and revision. Read-only properties turn the raw values
 * into display labels and grouping keys, formatting numbers and dates with the id-ID or invariant
 * culture. RestockGroup and OpnamePickLine have no JSON attributes and are filled on the client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

/// <summary>Response GET logistics/admin/dashboard: kotak ringkasan + stok menipis.</summary>
public sealed class LogisticsAdminDashboardResponse
{
    /// <summary>
    /// Each list starts empty, so a response that leaves out a key still gives the dashboard an
    /// empty list to bind rather than null.
    /// </summary>
    [JsonPropertyName("stats")]
    public List<LogisticsAdminStat> Stats { get; set; } = new();

    [JsonPropertyName("low_materials")]
    public List<LogisticsLowStockItem> LowMaterials { get; set; } = new();

    [JsonPropertyName("low_products")]
    public List<LogisticsLowStockItem> LowProducts { get; set; } = new();
}

/// <summary>
/// One summary box on the admin dashboard; Value is a whole count, while QtyReported is a decimal
/// shown next to ItemLabel.
/// </summary>
public sealed class LogisticsAdminStat
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("key")]
    public string? Key { get; set; }

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("value")]
    public int Value { get; set; }

    [JsonPropertyName("alert")]
    public bool Alert { get; set; }

    /// <summary>
    /// Keeps the hex colour below when the response has no color key.
    /// </summary>
    [JsonPropertyName("color")]
    public string Color { get; set; } = "#64748B";

    [JsonPropertyName("item_label")]
    public string? ItemLabel { get; set; }

    [JsonPropertyName("qty_reported")]
    public decimal QtyReported { get; set; }
}

/// <summary>
/// One type serves both the low_materials and low_products lists, so one row layout can show either
/// kind.
/// </summary>
public sealed class LogisticsLowStockItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    /// <summary>
    /// Stock and MinStock are decimals, so fractional quantities survive deserialization without
    /// rounding.
    /// </summary>
    [JsonPropertyName("stock")]
    public decimal Stock { get; set; }

    [JsonPropertyName("min_stock")]
    public decimal MinStock { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }
}

/// <summary>Satu nota di antrean gudang / pengiriman.</summary>
public sealed class LogisticsSaleItem
{
    [JsonPropertyName("sale_id")]
    public int SaleId { get; set; }

    [JsonPropertyName("invoice_number")]
    public string? InvoiceNumber { get; set; }

    [JsonPropertyName("invoice_at")]
    public DateTimeOffset? InvoiceAt { get; set; }

    [JsonPropertyName("completed_at")]
    public DateTimeOffset? CompletedAt { get; set; }

    [JsonPropertyName("customer")]
    public string? Customer { get; set; }

    [JsonPropertyName("sales_name")]
    public string? SalesName { get; set; }

    [JsonPropertyName("ship_group")]
    public string? ShipGroup { get; set; }

    [JsonPropertyName("shipping_status")]
    public string? ShippingStatus { get; set; }

    [JsonPropertyName("tracking_number")]
    public string? TrackingNumber { get; set; }

    [JsonPropertyName("courier")]
    public string? Courier { get; set; }

    [JsonPropertyName("is_pick_opened")]
    public bool IsPickOpened { get; set; }

    [JsonPropertyName("item_count")]
    public int ItemCount { get; set; }

    [JsonPropertyName("grand_total")]
    public decimal GrandTotal { get; set; }

    /// <summary>Id nota untuk binding daftar gudang (Tag tombol mulai picking).</summary>
    public int Id => SaleId;

    /// <summary>
    /// The invariant culture keeps the number free of group separators whatever the machine culture
    /// is, so SaleId 1234 gives "#1234".
    /// </summary>
    public string QueueNumberLabel => "#" + SaleId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts the server offset to the machine's local time before formatting with Indonesian
    /// month names; a null InvoiceAt shows a dash.
    /// </summary>
    public string InvoiceAtLabel => InvoiceAt?.ToLocalTime().ToString("d MMM yyyy HH:mm", CultureInfo.GetCultureInfo("id-ID")) ?? "—";

    /// <summary>
    /// N0 rounds to whole rupiah with id-ID grouping, so 1500000.4 gives "Rp 1.500.000".
    /// </summary>
    public string GrandTotalLabel => "Rp " + GrandTotal.ToString("N0", CultureInfo.GetCultureInfo("id-ID"));

    public bool HasTracking => !string.IsNullOrWhiteSpace(TrackingNumber);

    /// <summary>
    /// Whitespace-only names count as missing, the same as null.
    /// </summary>
    public string CustomerLabel => string.IsNullOrWhiteSpace(Customer) ? "Tanpa nama pelanggan" : Customer!;

    /// <summary>
    /// Groups notes by local calendar day, so an invoice late one evening and one early next
    /// morning land in different groups; notes without InvoiceAt all share the "none" key.
    /// </summary>
    public string DateGroupKey => InvoiceAt?.ToLocalTime().Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "none";
}

// ── Stock opname ──────────────────────────────────────

public sealed class OpnameListResponse
{
    [JsonPropertyName("items")]
    public List<OpnameSessionDto> Items { get; set; } = new();
}

public sealed class OpnameShowResponse
{
    [JsonPropertyName("session")]
    public OpnameSessionDetailDto? Session { get; set; }
}

/// <summary>
/// Base type for session list rows; the detail class adds the counted lines, so the open/closed
/// rules and the title below serve both.
/// </summary>
public class OpnameSessionDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("opener")]
    public string? Opener { get; set; }

    [JsonPropertyName("closer")]
    public string? Closer { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("opened_at")]
    public DateTimeOffset? OpenedAt { get; set; }

    [JsonPropertyName("closed_at")]
    public DateTimeOffset? ClosedAt { get; set; }

    [JsonPropertyName("item_count")]
    public int ItemCount { get; set; }

    /// <summary>
    /// A session counts as open only while both signals agree: either a ClosedAt timestamp or a
    /// status of "closed" in any letter case is enough to mark it finished.
    /// </summary>
    public bool IsOpen => ClosedAt == null
        && !string.Equals(Status, "closed", StringComparison.OrdinalIgnoreCase);

    /// <summary>Judul di daftar sesi, mis. "OPN-0012, terbuka".</summary>
    public string DisplayTitle => $"{Code ?? "Opname #" + Id}, {(IsOpen ? "terbuka" : "selesai")}";

    /// <summary>
    /// Returning DisplayTitle lets list controls show sessions without a template; a null Code
    /// falls back to the Id, so Id 12 when closed reads "Opname #12, selesai".
    /// </summary>
    public override string ToString() => DisplayTitle;
}

public sealed class OpnameSessionDetailDto : OpnameSessionDto
{
    [JsonPropertyName("items")]
    public List<OpnameLineDto> Items { get; set; } = new();
}

public sealed class OpnameLineDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("item_type")]
    public string? ItemType { get; set; }

    [JsonPropertyName("item_id")]
    public int ItemId { get; set; }

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("system_qty")]
    public decimal SystemQty { get; set; }

    /// <summary>
    /// Nullable, so a line that has not been counted yet is distinct from a line counted as zero.
    /// </summary>
    [JsonPropertyName("counted_qty")]
    public decimal? CountedQty { get; set; }

    /// <summary>
    /// Null until a count exists, so an uncounted line never looks like a zero difference; a system
    /// quantity of 10 counted as 8 gives -2, and counted as 12 gives 2.
    /// </summary>
    public decimal? Difference => CountedQty is { } c ? c - SystemQty : null;
}

/// <summary>Produk yang dipilih dari pemilih Stock Transfer untuk sesi opname.</summary>
public sealed class OpnamePickLine
{
    public int ProductId { get; set; }

    /// <summary>
    /// Nullable, so a picked line may name a product without any variant id.
    /// </summary>
    public int? ProductVariantId { get; set; }

    public string Name { get; set; } = string.Empty;

    public decimal Qty { get; set; }
}

// ── Pembelian (purchase order) ──────────────────────────

public sealed class PurchaseCourierDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Nama yang tercatat di faktur (sama dengan <see cref="Name"/> bila server tidak mengirimnya).</summary>
    [JsonPropertyName("supplier_name")]
    public string? SupplierName { get; set; }

    [JsonPropertyName("method_label")]
    public string? MethodLabel
    {
        // Falls back to Name only when no label was set and Name has text: with no method_label
        // and Name "Express" it returns "Express", and with a blank Name it returns null. Because
        // the getter falls back, serializing this object writes Name under method_label.
        get => _methodLabel ?? (string.IsNullOrWhiteSpace(Name) ? null : Name);
        set => _methodLabel = value;
    }

    /// <summary>
    /// Holds only a value that was set or deserialized; the fallback lives in the getter.
    /// </summary>
    private string? _methodLabel;

    /// <summary>
    /// Prefers SupplierName, then MethodLabel, which in turn falls back to Name, so the shown text
    /// is Name only when neither other value is present.
    /// </summary>
    public override string ToString() => SupplierName ?? MethodLabel ?? Name;
}

public sealed class PurchaseOrderMetaRequest
{
    [JsonPropertyName("supplier_name")]
    public string? SupplierName { get; set; }

    /// <summary>
    /// Sent as a plain yyyy-MM-dd string; DeadlineDate below is the typed way to read and write it.
    /// </summary>
    [JsonPropertyName("deadline_at")]
    public string? DeadlineAt { get; set; }

    [JsonPropertyName("shipping_method")]
    public string? ShippingMethod { get; set; }

    [JsonPropertyName("shipping_note")]
    public string? ShippingNote { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>Tanggal batas barang tiba; mengisi <see cref="DeadlineAt"/> (yyyy-MM-dd).</summary>
    [JsonIgnore]
    public DateTime? DeadlineDate
    {
        // Reads DeadlineAt back as a date only if it matches yyyy-MM-dd exactly; null, empty or
        // any other layout gives null instead of throwing.
        get => DateTime.TryParseExact(DeadlineAt, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        // Setting null clears DeadlineAt, so the request carries a null deadline; the JsonIgnore
        // above keeps this helper out of the body, leaving deadline_at as the only date key.
        set => DeadlineAt = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// ItemType and ItemId together name the item to plan; ItemType starts as an empty string rather
/// than null.
/// </summary>
public sealed class PurchaseOrderPlanLineRequest
{
    [JsonPropertyName("item_type")]
    public string ItemType { get; set; } = string.Empty;

    [JsonPropertyName("item_id")]
    public int ItemId { get; set; }

    [JsonPropertyName("qty")]
    public decimal Qty { get; set; }
}

/// <summary>
/// Each entry pairs an existing PO line id with the quantity approved for it; an empty list is sent
/// as an empty array.
/// </summary>
public sealed class PurchaseOrderApproveRequest
{
    [JsonPropertyName("items")]
    public List<PurchaseOrderApproveLineRequest> Items { get; set; } = new();
}

public sealed class PurchaseOrderApproveLineRequest
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("qty_approved")]
    public decimal QtyApproved { get; set; }
}

/// <summary>
/// Same shape as an approve line, but the new quantity goes out under "qty".
/// </summary>
public sealed class PurchaseOrderReviseLineRequest
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("qty")]
    public decimal Qty { get; set; }
}

public sealed class PurchaseOrderRejectionDto
{
    [JsonPropertyName("by")]
    public string? By { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("at")]
    public DateTimeOffset? At { get; set; }
}

/// <summary>
/// Changes holds before and after values for each edited line, for example From 10 and To 6 for a
/// reduced quantity.
/// </summary>
public sealed class PurchaseOrderRevisionDto
{
    [JsonPropertyName("at")]
    public DateTimeOffset? At { get; set; }

    [JsonPropertyName("by")]
    public string? By { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("changes")]
    public List<PurchaseOrderRevisionChangeDto> Changes { get; set; } = new();
}

public sealed class PurchaseOrderRevisionChangeDto
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("from")]
    public decimal From { get; set; }

    [JsonPropertyName("to")]
    public decimal To { get; set; }
}

/// <summary>
/// Amount and PaidAmount arrive separately; nothing here derives the unpaid balance from them.
/// </summary>
public sealed class PurchaseOrderBillDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("invoice_no")]
    public string? InvoiceNo { get; set; }

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("paid_amount")]
    public decimal PaidAmount { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }
}

public sealed class SupplierBillPaymentDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    /// <summary>
    /// PaidAt stays as the raw text the server sent and is not parsed into a date.
    /// </summary>
    [JsonPropertyName("paid_at")]
    public string? PaidAt { get; set; }

    [JsonPropertyName("method")]
    public string? Method { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

/// <summary>PO pelanggan (sales PO) yang menunggu dibelikan / diserahkan.</summary>
public sealed class SalesPurchaseOrderDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("number")]
    public string? Number { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("status_label")]
    public string? StatusLabel { get; set; }

    [JsonPropertyName("approval_label")]
    public string? ApprovalLabel { get; set; }

    /// <summary>"pending" (perlu diproses) atau "history".</summary>
    [JsonPropertyName("bucket")]
    public string? Bucket { get; set; }

    [JsonPropertyName("invoice_number")]
    public string? InvoiceNumber { get; set; }

    [JsonPropertyName("cashier")]
    public string? Cashier { get; set; }

    [JsonPropertyName("customer_name")]
    public string? CustomerName { get; set; }

    [JsonPropertyName("customer_phone")]
    public string? CustomerPhone { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("item_count")]
    public int ItemCount { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("items")]
    public List<PurchaseOrderLineDto> Items { get; set; } = new();

    /// <summary>
    /// Shows only the local time of day, for example 14.05; the local calendar day is in DateKey.
    /// </summary>
    public string DateLabel => CreatedAt?.ToLocalTime().ToString("HH.mm", CultureInfo.InvariantCulture) ?? "—";

    /// <summary>
    /// A null CreatedAt gives the key "none", so undated orders group together.
    /// </summary>
    public string DateKey => CreatedAt?.ToLocalTime().Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "none";

    /// <summary>
    /// Prefers the server count and, when it is zero or less, counts the lines received, so
    /// ItemCount 0 with three lines gives "3 item".
    /// </summary>
    public string ItemCountLabel => $"{(ItemCount > 0 ? ItemCount : Items.Count)} item";

    public string CashierLabel => string.IsNullOrWhiteSpace(Cashier) ? "—" : Cashier!;

    public string CustomerLabel => string.IsNullOrWhiteSpace(CustomerName) ? "Tanpa nama pelanggan" : CustomerName!;

    public bool ShowCustomerPhone => !string.IsNullOrWhiteSpace(CustomerPhone);

    /// <summary>
    /// Never null; ShowCustomerPhone decides whether it is shown at all.
    /// </summary>
    public string CustomerPhoneLabel => CustomerPhone ?? string.Empty;

    /// <summary>
    /// Checks only whether an invoice number is present, not what it contains.
    /// </summary>
    public string NotaSubLabel => string.IsNullOrWhiteSpace(InvoiceNumber) ? "Belum ada nota" : "Nota penjualan";
}

/// <summary>Kelompok restock per produk (varian/ukuran di dalamnya), dibentuk di klien dari ringkasan PO.</summary>
public sealed class RestockGroup
{
    public string Key { get; set; } = string.Empty;

    public int? ProductId { get; set; }

    public string Name { get; set; } = string.Empty;

    public int? CategoryId { get; set; }

    public string? CategoryName { get; set; }

    public string? ImageUrl { get; set; }

    /// <summary>
    /// Starts empty; the member rows are added by the client code that builds the group.
    /// </summary>
    public List<RestockWatchItemDto> Items { get; set; } = new();
}

/// <summary>Response GET logistics/admin/stock-items.</summary>
public sealed class StockItemListResponse
{
    [JsonPropertyName("items")]
    public List<StockItemDto> Items { get; set; } = new();
}

/// <summary>Response POST logistics/admin/wone-stock-marks/remove.</summary>
public sealed class WoneStockUnmarkResult
{
    /// <summary>
    /// Barcode starts empty when the key is absent; Removed is false unless the response sets it.
    /// </summary>
    [JsonPropertyName("barcode")]
    public string Barcode { get; set; } = string.Empty;

    [JsonPropertyName("removed")]
    public bool Removed { get; set; }
}
