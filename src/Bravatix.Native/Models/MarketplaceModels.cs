/*
 * Holds the data shapes for the marketplace order screens, read from JSON with snake_case keys.
 * They cover order lists with paging and tab counts, order detail with fees, single and bulk
 * action results, shipment options, preparation lists, returns, settlement imports and
 * packing-proof sessions. MarketplaceOrderItem is the only type that raises change notification,
 * and only for IsSelected, so a list can track ticked rows. Its other client-only fields are set
 * by whatever code builds the list. Label properties format buyer names, product counts and rupiah
 * amounts for display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

/// <summary>Satu tab status (atau sub-filter TikTok) dari daftar pesanan marketplace.</summary>
public sealed class MarketplaceTabOption
{
    /// <summary>
    /// Key and Label start as empty strings; Hint stays null when the server sends none.
    /// </summary>
    [JsonPropertyName("key")] public string Key { get; set; } = string.Empty;
    [JsonPropertyName("label")] public string Label { get; set; } = string.Empty;
    [JsonPropertyName("hint")] public string? Hint { get; set; }
}

/// <summary>Jawaban <c>marketplace/orders</c> dan <c>marketplace/packing-queue</c>.</summary>
public sealed class MarketplaceListResponse
{
    [JsonPropertyName("items")] public List<MarketplaceOrderItem> Items { get; set; } = new();
    /// <summary>
    /// Page and PerPage default to 1 and 20 when the server leaves them out; LastPage and Total
    /// default to 0.
    /// </summary>
    [JsonPropertyName("page")] public int Page { get; set; } = 1;
    [JsonPropertyName("per_page")] public int PerPage { get; set; } = 20;
    [JsonPropertyName("last_page")] public int LastPage { get; set; }
    [JsonPropertyName("total")] public int Total { get; set; }
    [JsonPropertyName("instant_count")] public int InstantCount { get; set; }
    [JsonPropertyName("sync_interval_minutes")] public int SyncIntervalMinutes { get; set; }
    /// <summary>
    /// Unlike Items, these collections are nullable and stay null when their keys are missing, so
    /// callers must check before looking up a key.
    /// </summary>
    [JsonPropertyName("tab_counts")] public Dictionary<string, int>? TabCounts { get; set; }
    [JsonPropertyName("tabs")] public List<MarketplaceTabOption>? Tabs { get; set; }
    [JsonPropertyName("tiktok_sub_filters")] public List<MarketplaceTabOption>? TiktokSubFilters { get; set; }
    [JsonPropertyName("tiktok_sub_counts")] public Dictionary<string, int>? TiktokSubCounts { get; set; }
}

/// <summary>Baris pesanan marketplace di daftar (bisa dicentang).</summary>
public sealed class MarketplaceOrderItem : INotifyPropertyChanged
{
    /// <summary>
    /// Client-only selection state; it is never read from or written to JSON.
    /// </summary>
    private bool _isSelected;

    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("source")] public string Source { get; set; } = string.Empty;
    [JsonPropertyName("source_label")] public string? SourceLabel { get; set; }
    [JsonPropertyName("external_order_id")] public string ExternalOrderId { get; set; } = string.Empty;
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("status_label")] public string? StatusLabel { get; set; }
    [JsonPropertyName("buyer_name")] public string? BuyerName { get; set; }
    [JsonPropertyName("buyer_phone")] public string? BuyerPhone { get; set; }
    [JsonPropertyName("tracking_number")] public string? TrackingNumber { get; set; }
    [JsonPropertyName("courier")] public string? Courier { get; set; }
    [JsonPropertyName("total")] public decimal Total { get; set; }
    [JsonPropertyName("item_count")] public int ItemCount { get; set; }
    [JsonPropertyName("product_preview")] public string? ProductPreview { get; set; }
    [JsonPropertyName("thumbnail_url")] public string? ThumbnailUrl { get; set; }
    [JsonPropertyName("ordered_at")] public DateTimeOffset? OrderedAt { get; set; }
    [JsonPropertyName("converted")] public bool Converted { get; set; }
    [JsonPropertyName("can_convert")] public bool CanConvert { get; set; }
    [JsonPropertyName("can_arrange_shipment")] public bool CanArrangeShipment { get; set; }
    [JsonPropertyName("can_fetch_label")] public bool CanFetchLabel { get; set; }
    [JsonPropertyName("has_stored_label")] public bool HasStoredLabel { get; set; }
    [JsonPropertyName("prepared")] public bool Prepared { get; set; }
    [JsonPropertyName("has_sales_packing_proof")] public bool HasSalesPackingProof { get; set; }
    [JsonPropertyName("is_instant")] public bool IsInstant { get; set; }
    [JsonPropertyName("items")] public List<MarketplaceLineItem> Items { get; set; } = new();

    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returning early on an unchanged value avoids raising PropertyChanged for redundant
            // sets, for example when select-all passes over rows that are already ticked.
            if (_isSelected == value) return;
            _isSelected = value;
            // Only this property notifies; changing any other property after binding does not
            // update the view.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    /// <summary>
    /// Plain client-side fields with no notification, so they must be set before the row is bound
    /// to take effect.
    /// </summary>
    [JsonIgnore] public bool ShowDateHeader { get; set; }
    [JsonIgnore] public string DateGroupLabel { get; set; } = string.Empty;

    /// <summary>
    /// Trims surrounding spaces; a null or blank name shows the generic "Pembeli".
    /// </summary>
    public string BuyerLabel => string.IsNullOrWhiteSpace(BuyerName) ? "Pembeli" : BuyerName.Trim();
    /// <summary>
    /// ItemCount of 0 or less gives the plain "Produk"; 3 gives "3 produk".
    /// </summary>
    public string ProductCountLabel => ItemCount <= 0 ? "Produk" : $"{ItemCount} produk";
    /// <summary>
    /// Prefers the preview text and falls back to the count label when the preview is blank.
    /// </summary>
    public string ProductSummary => string.IsNullOrWhiteSpace(ProductPreview) ? ProductCountLabel : ProductPreview!;
    /// <summary>
    /// Whole rupiah with id-ID grouping, so 250000 gives "Rp 250.000".
    /// </summary>
    public string TotalLabel => "Rp " + Total.ToString("N0", CultureInfo.GetCultureInfo("id-ID"));

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Satu produk di pesanan marketplace.</summary>
public sealed class MarketplaceLineItem
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("sku")] public string? Sku { get; set; }
    [JsonPropertyName("variant")] public string? Variant { get; set; }
    /// <summary>
    /// Defaults to 1 when the key is absent, so a line without a quantity still counts as one unit.
    /// </summary>
    [JsonPropertyName("quantity")] public int Quantity { get; set; } = 1;
    [JsonPropertyName("price")] public decimal Price { get; set; }
    [JsonPropertyName("image_url")] public string? ImageUrl { get; set; }

    /// <summary>
    /// Non-serialized alias for Quantity: reads and writes through Qty change the same value, and
    /// the JSON keeps a single quantity key.
    /// </summary>
    [JsonIgnore]
    public int Qty
    {
        get => Quantity;
        set => Quantity = value;
    }
}

public sealed class MarketplaceOrderDetailResponse
{
    [JsonPropertyName("order")] public MarketplaceOrderDetail? Order { get; set; }
}

/// <summary>Detail satu pesanan marketplace (overlay detail).</summary>
public sealed class MarketplaceOrderDetail
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("source")] public string Source { get; set; } = string.Empty;
    [JsonPropertyName("source_label")] public string SourceLabel { get; set; } = string.Empty;
    [JsonPropertyName("external_order_id")] public string ExternalOrderId { get; set; } = string.Empty;
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("status_label")] public string? StatusLabel { get; set; }
    [JsonPropertyName("date_label")] public string? DateLabel { get; set; }
    [JsonPropertyName("ship_by_label")] public string? ShipByLabel { get; set; }
    [JsonPropertyName("is_instant")] public bool IsInstant { get; set; }
    [JsonPropertyName("courier")] public string? Courier { get; set; }
    [JsonPropertyName("buyer_name")] public string? BuyerName { get; set; }
    [JsonPropertyName("buyer_phone")] public string? BuyerPhone { get; set; }
    [JsonPropertyName("shipping_address")] public string? ShippingAddress { get; set; }
    [JsonPropertyName("tracking_number")] public string? TrackingNumber { get; set; }
    [JsonPropertyName("invoice_number")] public string? InvoiceNumber { get; set; }
    [JsonPropertyName("conversion_note")] public string? ConversionNote { get; set; }
    [JsonPropertyName("converted")] public bool Converted { get; set; }
    [JsonPropertyName("can_convert")] public bool CanConvert { get; set; }
    [JsonPropertyName("prepared")] public bool Prepared { get; set; }
    [JsonPropertyName("prepared_by_name")] public string? PreparedByName { get; set; }
    [JsonPropertyName("stock_allocated")] public bool StockAllocated { get; set; }
    [JsonPropertyName("has_sales_packing_proof")] public bool HasSalesPackingProof { get; set; }
    [JsonPropertyName("total")] public decimal Total { get; set; }
    /// <summary>
    /// The fee figures are nullable, so a missing value stays distinct from a fee of zero.
    /// </summary>
    [JsonPropertyName("fee_gross")] public decimal? FeeGross { get; set; }
    [JsonPropertyName("fee_total")] public decimal? FeeTotal { get; set; }
    [JsonPropertyName("fee_net_estimate")] public decimal? FeeNetEstimate { get; set; }
    [JsonPropertyName("fee_data_quality")] public string? FeeDataQuality { get; set; }
    [JsonPropertyName("fee_data_quality_label")] public string? FeeDataQualityLabel { get; set; }
    [JsonPropertyName("fee_breakdown")] public MarketplaceFeeBreakdown? FeeBreakdown { get; set; }
    [JsonPropertyName("items")] public List<MarketplaceLineItem> Items { get; set; } = new();

    /// <summary>
    /// Same rules as the list row: trimmed name or "Pembeli", and whole-rupiah id-ID formatting.
    /// </summary>
    public string BuyerLabel => string.IsNullOrWhiteSpace(BuyerName) ? "Pembeli" : BuyerName.Trim();
    public string TotalLabel => "Rp " + Total.ToString("N0", CultureInfo.GetCultureInfo("id-ID"));
}

/// <summary>Satu baris potongan/penambah biaya marketplace.</summary>
public sealed class MarketplaceFeeLine
{
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("label")] public string Label { get; set; } = string.Empty;
    [JsonPropertyName("amount")] public decimal Amount { get; set; }

    /// <summary>
    /// Places the minus sign before the currency, so -2500 gives "-Rp 2.500" and 2500 gives "Rp
    /// 2.500".
    /// </summary>
    public string AmountLabel => (Amount < 0 ? "-Rp " : "Rp ")
        + Math.Abs(Amount).ToString("N0", CultureInfo.GetCultureInfo("id-ID"));
}

public sealed class MarketplaceRefreshResponse
{
    /// <summary>
    /// Ok starts true, so a response without an ok key is read as success.
    /// </summary>
    [JsonPropertyName("ok")] public bool Ok { get; set; } = true;
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("imported")] public int Imported { get; set; }
    [JsonPropertyName("sync_interval_minutes")] public int SyncIntervalMinutes { get; set; }
}

/// <summary>Jawaban satu aksi pesanan (atur kirim, ambil label): bisa langsung selesai atau masuk antrian.</summary>
public sealed class MarketplaceJobResponse
{
    /// <summary>
    /// Ok starts false here, unlike the refresh response, so a missing key reads as not done;
    /// Queued marks an action that was accepted for later.
    /// </summary>
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("queued")] public bool Queued { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}

public sealed class MarketplaceBulkActionResponse
{
    [JsonPropertyName("message")] public string? Message { get; set; }
    /// <summary>
    /// Separate counts for each outcome of a bulk run; all of them are 0 when absent.
    /// </summary>
    [JsonPropertyName("queued")] public int Queued { get; set; }
    [JsonPropertyName("converted")] public int Converted { get; set; }
    [JsonPropertyName("skipped")] public int Skipped { get; set; }
    [JsonPropertyName("failed")] public int Failed { get; set; }
    /// <summary>
    /// Starts empty, so callers can enumerate it without a null check when the key is missing.
    /// </summary>
    [JsonPropertyName("invoices")] public List<string> Invoices { get; set; } = new();
}

/// <summary>Pilihan atur pengiriman: metode (dropoff/pickup) dan slot jemput kurir.</summary>
public sealed class MarketplaceArrangePreviewResponse
{
    [JsonPropertyName("courier")] public string? Courier { get; set; }
    [JsonPropertyName("methods")] public List<string> Methods { get; set; } = new();
    /// <summary>
    /// Starts empty when the server offers no pickup slots, for example when only dropoff applies.
    /// </summary>
    [JsonPropertyName("pickup_slots")] public List<MarketplacePickupSlot> PickupSlots { get; set; } = new();
    [JsonPropertyName("message")] public string? Message { get; set; }
}

public sealed class MarketplacePickupSlot
{
    /// <summary>
    /// The slot id is kept as text exactly as received.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("label")] public string Label { get; set; } = string.Empty;
}

/// <summary>Daftar produk yang perlu disiapkan (satu atau beberapa pesanan).</summary>
public sealed class MarketplacePrepResponse
{
    [JsonPropertyName("order_count")] public int OrderCount { get; set; }
    [JsonPropertyName("items")] public List<MarketplacePrepItem> Items { get; set; } = new();
}

public sealed class MarketplacePrepItem
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("sku")] public string? Sku { get; set; }
    [JsonPropertyName("variant")] public string? Variant { get; set; }
    /// <summary>
    /// Defaults to 0 when absent, unlike MarketplaceLineItem, which defaults to 1.
    /// </summary>
    [JsonPropertyName("quantity")] public int Quantity { get; set; }
    [JsonPropertyName("location")] public string? Location { get; set; }
    [JsonPropertyName("image_url")] public string? ImageUrl { get; set; }
}

public sealed class MarketplaceReturnsResponse
{
    [JsonPropertyName("items")] public List<MarketplaceReturnItem> Items { get; set; } = new();
    [JsonPropertyName("message")] public string? Message { get; set; }
}

public sealed class MarketplaceReturnLineItem
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("sku")] public string? Sku { get; set; }
    [JsonPropertyName("variant")] public string? Variant { get; set; }
    /// <summary>
    /// Defaults to 1 when the key is absent.
    /// </summary>
    [JsonPropertyName("qty")] public int Qty { get; set; } = 1;
    [JsonPropertyName("image_url")] public string? ImageUrl { get; set; }

    /// <summary>
    /// Prefixes the count with x, so Qty 2 shows "x2".
    /// </summary>
    public string QtyLabel => $"x{Qty}";
}

public sealed class MarketplaceSettlementImportInfo
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("channel")] public string? Channel { get; set; }
    [JsonPropertyName("original_filename")] public string? OriginalFilename { get; set; }
    [JsonPropertyName("row_count")] public int RowCount { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

/// <summary>Sesi bukti packing (webcam, cuplikan layar, scan label).</summary>
public sealed class MarketplacePackingProofDto
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("order_id")] public int OrderId { get; set; }
    [JsonPropertyName("stage")] public string Stage { get; set; } = string.Empty;
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("scanned_barcode")] public string? ScannedBarcode { get; set; }
    /// <summary>
    /// Nullable: null when the response has no match result, which is distinct from a scan that did
    /// not match (false).
    /// </summary>
    [JsonPropertyName("barcode_matched")] public bool? BarcodeMatched { get; set; }
    [JsonPropertyName("webcam_video_url")] public string? WebcamVideoUrl { get; set; }
    [JsonPropertyName("screen_clip_url")] public string? ScreenClipUrl { get; set; }
    /// <summary>
    /// Starts empty, so a proof with no photos still gives an empty list.
    /// </summary>
    [JsonPropertyName("photo_urls")] public List<string> PhotoUrls { get; set; } = new();
}

public sealed class MarketplacePackingProofCompleteResponse
{
    /// <summary>
    /// Like the refresh response, Ok starts true when the key is absent; Proof stays null unless
    /// the server returns it.
    /// </summary>
    [JsonPropertyName("ok")] public bool Ok { get; set; } = true;
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("proof")] public MarketplacePackingProofDto? Proof { get; set; }
}
