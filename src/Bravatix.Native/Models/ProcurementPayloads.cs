/*
 * Maps the procurement API's JSON to and from C# objects through System.Text.Json property names.
 * The overview response carries restock watch items already split into below-minimum, near-minimum
 * and safe lists, beside current, historical and rejected orders and sales POs.
 * PurchaseOrderDetailDto inherits every list-row field of PurchaseOrderItemDto and adds permission
 * flags, lines, revisions and bills, so list and detail screens share the same display helpers.
 * Many read-only properties turn raw wire fields into Indonesian UI text, such as deadline hints,
 * status labels and local-time grouping keys.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

/// <summary>Response GET /api/v1/purchase-orders/overview — restok + pengadaan.</summary>
public sealed class PurchaseOrderOverviewResponse
{
    [JsonPropertyName("reminder")]
    public RestockReminderDto Reminder { get; set; } = null!;

    [JsonPropertyName("below_min")]
    public List<RestockWatchItemDto> BelowMin { get; set; } = new();

    [JsonPropertyName("near_min")]
    public List<RestockWatchItemDto> NearMin { get; set; } = new();

    [JsonPropertyName("safe")]
    public List<RestockWatchItemDto> Safe { get; set; } = new();

    [JsonPropertyName("can_buy_direct")]
    public bool CanBuyDirect { get; set; }

    [JsonPropertyName("orders")]
    public List<PurchaseOrderDetailDto> Orders { get; set; } = new();

    [JsonPropertyName("history")]
    public List<PurchaseOrderDetailDto> History { get; set; } = new();

    [JsonPropertyName("rejected")]
    public List<PurchaseOrderDetailDto> Rejected { get; set; } = new();

    [JsonPropertyName("sales_pos")]
    public List<SalesPurchaseOrderDto> SalesPos { get; set; } = new();

    [JsonPropertyName("sales_pos_history")]
    public List<SalesPurchaseOrderDto> SalesPosHistory { get; set; } = new();
}

/// <summary>
/// Restock reminder state; At stays the raw string from the server and is not parsed into a date
/// here.
/// </summary>
public sealed class RestockReminderDto
{
    [JsonPropertyName("pending")]
    public bool Pending { get; set; }

    [JsonPropertyName("at")]
    public string? At { get; set; }

    [JsonPropertyName("by_name")]
    public string? ByName { get; set; }
}

/// <summary>
/// One watch entry; the same shape fills all three stock-level lists of the overview response, and
/// Band is kept as the raw server string.
/// </summary>
public sealed class RestockWatchItemDto
{
    [JsonPropertyName("item_type")]
    public string ItemType { get; set; } = null!;

    [JsonPropertyName("item_id")]
    public int ItemId { get; set; }

    [JsonPropertyName("label")]
    public string Label { get; set; } = null!;

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("stock")]
    public decimal Stock { get; set; }

    [JsonPropertyName("min_stock")]
    public decimal MinStock { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("band")]
    public string? Band { get; set; }

    [JsonPropertyName("product_id")]
    public int? ProductId { get; set; }

    [JsonPropertyName("product_name")]
    public string? ProductName { get; set; }

    [JsonPropertyName("size_label")]
    public string? SizeLabel { get; set; }

    [JsonPropertyName("size_sort")]
    public int SizeSort { get; set; }

    [JsonPropertyName("category_id")]
    public int? CategoryId { get; set; }

    [JsonPropertyName("category_name")]
    public string? CategoryName { get; set; }

    /// <summary>
    /// The 0.### format drops trailing zeros and rounds past three decimals, and invariant culture
    /// keeps a dot separator: Stock 12.50 with MinStock 10 gives "Stok 12.5 / min 10".
    /// </summary>
    public string StockLine =>
        $"Stok {Stock.ToString("0.###", CultureInfo.InvariantCulture)} / min {MinStock.ToString("0.###", CultureInfo.InvariantCulture)}";
}

/// <summary>Response GET /api/v1/purchase-orders.</summary>
public sealed class PurchaseOrderListResponse
{
    [JsonPropertyName("items")]
    public List<PurchaseOrderDetailDto> Items { get; set; } = new();

    [JsonPropertyName("sales_pos")]
    public List<SalesPurchaseOrderDto> SalesPos { get; set; } = new();
}

/// <summary>Response POST /api/v1/purchase-orders/sales-po/&lt;id&gt;/create-fp.</summary>
public sealed class CreateSalesPoFpResponse
{
    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    /// <summary>
    /// Both objects are nullable, so callers must handle a response that carries only one of them
    /// or neither.
    /// </summary>
    [JsonPropertyName("purchase_order")]
    public PurchaseOrderDetailDto? PurchaseOrder { get; set; }

    [JsonPropertyName("sales_po")]
    public SalesPurchaseOrderDto? SalesPo { get; set; }
}

/// <summary>Response GET /api/v1/purchase-orders/&lt;id&gt;.</summary>
public sealed class PurchaseOrderShowResponse
{
    /// <summary>
    /// Defaults to an empty detail object, so a response without the key yields an object whose Id
    /// is 0 rather than null.
    /// </summary>
    [JsonPropertyName("purchase_order")]
    public PurchaseOrderDetailDto PurchaseOrder { get; set; } = new();
}

/// <summary>
/// Row shape of a purchase order in lists; wire fields are interleaved with computed display
/// properties that read those fields.
/// </summary>
public class PurchaseOrderItemDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("po_number")]
    public string? PoNumber { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("supplier_name")]
    public string? SupplierName { get; set; }

    [JsonPropertyName("supplier_invoice_no")]
    public string? SupplierInvoiceNo { get; set; }

    [JsonPropertyName("requester")]
    public string? Requester { get; set; }

    [JsonPropertyName("approver")]
    public string? Approver { get; set; }

    [JsonPropertyName("approval_kind")]
    public string? ApprovalKind { get; set; }

    [JsonPropertyName("deadline_at")]
    public string? DeadlineAt { get; set; }

    [JsonPropertyName("is_overdue")]
    public bool IsOverdue { get; set; }

    [JsonPropertyName("shipping_method")]
    public string? ShippingMethod { get; set; }

    [JsonPropertyName("shipping_label")]
    public string? ShippingLabel { get; set; }

    [JsonPropertyName("shipping_note")]
    public string? ShippingNote { get; set; }

    public DateTime? DeadlineDate
    {
        get
        {
            // Only an exact yyyy-MM-dd string parses; null, an empty string, or a value carrying a
            // time part makes this null, which DeadlineText and DeadlineHint both check first.
            return DateTime.TryParseExact(
                DeadlineAt,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var d)
                ? d
                : null;
        }
    }

    /// <summary>
    /// Uses the id-ID culture for the month abbreviation and shows a dash when the deadline is
    /// missing or unparseable.
    /// </summary>
    public string DeadlineText => DeadlineDate?.ToString("d MMM yyyy", CultureInfo.GetCultureInfo("id-ID")) ?? "—";

    public string DeadlineHint
    {
        get
        {
            // With no parseable deadline the hint is an empty string rather than a dash, unlike
            // DeadlineText.
            if (DeadlineDate is not { } due)
                return "";
            // Both sides are midnight dates in local time, so the cast loses nothing: a deadline
            // tomorrow gives 1 and "Besok", five days ahead gives "5 hari lagi", and three days
            // past gives -3 and "Lewat 3 hari".
            var days = (int)(due.Date - DateTime.Today).TotalDays;
            return days switch
            {
                0 => "Hari ini",
                1 => "Besok",
                _ when days > 1 => $"{days} hari lagi",
                _ => $"Lewat {-days} hari",
            };
        }
    }

    public string ShippingText
    {
        get
        {
            // Label and note give "label (note)", only one of them gives that one alone, and
            // neither gives a dash; whitespace-only values count as missing.
            if (string.IsNullOrWhiteSpace(ShippingLabel))
                return string.IsNullOrWhiteSpace(ShippingNote) ? "—" : ShippingNote!;
            return string.IsNullOrWhiteSpace(ShippingNote)
                ? ShippingLabel!
                : $"{ShippingLabel} ({ShippingNote})";
        }
    }

    [JsonPropertyName("item_count")]
    public int? ItemCount { get; set; }

    [JsonPropertyName("display_number")]
    public string? DisplayNumber { get; set; }

    [JsonPropertyName("document_kind")]
    public string? DocumentKind { get; set; }

    [JsonPropertyName("document_kind_label")]
    public string? DocumentKindLabel { get; set; }

    [JsonPropertyName("has_sales_po")]
    public bool HasSalesPo { get; set; }

    [JsonPropertyName("can_download_restock_pdf")]
    public bool CanDownloadRestockPdf { get; set; }

    [JsonPropertyName("can_download_po_pdf")]
    public bool CanDownloadPoPdf { get; set; }

    [JsonPropertyName("can_download_packing_pdf")]
    public bool CanDownloadPackingPdf { get; set; }

    /// <summary>
    /// System.Text.Json reads these timestamps from ISO 8601 strings; a string in another format
    /// makes deserialization of the whole response throw.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("submitted_at")]
    public DateTimeOffset? SubmittedAt { get; set; }

    [JsonPropertyName("approved_at")]
    public DateTimeOffset? ApprovedAt { get; set; }

    /// <summary>Waktu untuk daftar — permintaan ke supplier lebih dulu dari persetujuan.</summary>
    public DateTimeOffset? ListDate => CreatedAt ?? SubmittedAt ?? ApprovedAt;

    /// <summary>
    /// Converted to device local time before formatting, so a UTC 07:30 timestamp on a UTC+7 device
    /// shows 14.30; the dot separator comes from the literal format.
    /// </summary>
    public string DateLabel => ListDate?.ToLocalTime().ToString("HH.mm", CultureInfo.InvariantCulture) ?? "—";

    /// <summary>
    /// Groups rows by local calendar date, so conversion happens before taking Date: a UTC 20:00
    /// timestamp falls on the next day under UTC+7. Rows with none of the three timestamps share
    /// the key "none".
    /// </summary>
    public string DateKey => ListDate?.ToLocalTime().Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "none";

    /// <summary>
    /// Falls back from the server's display number to the PO number, then to a fixed
    /// restock-reminder title when both are blank.
    /// </summary>
    public string ListTitle =>
        !string.IsNullOrWhiteSpace(DisplayNumber) ? DisplayNumber!
        : !string.IsNullOrWhiteSpace(PoNumber) ? PoNumber!
        : "Pengingat restock";

    /// <summary>No. inv supplier (jika diisi) di depan, mis. 09AA, FP-2026...</summary>
    public string DisplayTitle =>
        string.IsNullOrWhiteSpace(SupplierInvoiceNo)
            ? ListTitle
            : $"{SupplierInvoiceNo}, {ListTitle}";

    /// <summary>
    /// A non-blank server label wins; otherwise the presence of a linked sales PO picks between the
    /// two short codes.
    /// </summary>
    public string KindShort =>
        !string.IsNullOrWhiteSpace(DocumentKindLabel) ? DocumentKindLabel!
        : HasSalesPo ? "FPPO"
        : "FP";

    /// <summary>
    /// Trimming and lowercasing first means " Approved " maps to "Dipesan"; an unrecognized status
    /// is shown as received, untrimmed, and a null or blank one as a dash. Several server spellings
    /// collapse to one label, e.g. partial and partially_received.
    /// </summary>
    public string StatusShort =>
        (Status ?? "").Trim().ToLowerInvariant() switch
        {
            "draft" => "Draft",
            "pending" or "pending_approval" => "Menunggu",
            "partial" or "partially_received" => "Sebagian",
            "cancelled" => "Ditolak",
            "ordered" or "approved" => "Dipesan",
            "completed" or "received" or "closed" => "Selesai",
            _ => string.IsNullOrWhiteSpace(Status) ? "—" : Status!,
        };

    [JsonPropertyName("document_kind_code")]
    public string? DocumentKindCode { get; set; }

    /// <summary>Barcode / identifier yang ditandai untuk permintaan ini (dipakai saat ditolak).</summary>
    [JsonPropertyName("mark_barcode")]
    public string? MarkBarcode { get; set; }

    [JsonPropertyName("linked_sales_po_numbers")]
    public List<string> LinkedSalesPoNumbers { get; set; } = new();

    /// <summary>Pemisah tanggal di UI native.</summary>
    public bool ShowDateHeader { get; set; }

    /// <summary>
    /// Like ShowDateHeader it has no JsonPropertyName or JsonIgnore, so System.Text.Json binds it
    /// under its own C# name.
    /// </summary>
    public string? DateGroupLabel { get; set; }
}

/// <summary>
/// Detail shape returned by the show endpoint and used in list responses too; the can_* flags come
/// straight from the server and are not recomputed here.
/// </summary>
public class PurchaseOrderDetailDto : PurchaseOrderItemDto
{
    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
    [JsonPropertyName("can_submit")]
    public bool CanSubmit { get; set; }
    [JsonPropertyName("can_approve")]
    public bool CanApprove { get; set; }
    [JsonPropertyName("can_receive")]
    public bool CanReceive { get; set; }
    [JsonPropertyName("can_delete")]
    public bool CanDelete { get; set; }
    [JsonPropertyName("can_record_invoice")]
    public bool CanRecordInvoice { get; set; }

    [JsonPropertyName("can_add_item")]
    public bool CanAddItem { get; set; }

    [JsonPropertyName("can_revise")]
    public bool CanRevise { get; set; }

    [JsonPropertyName("can_reject")]
    public bool CanReject { get; set; }

    [JsonPropertyName("rejection")]
    public PurchaseOrderRejectionDto? Rejection { get; set; }

    [JsonPropertyName("items")]
    public List<PurchaseOrderLineDto> Items { get; set; } = new();

    [JsonPropertyName("revisions")]
    public List<PurchaseOrderRevisionDto> Revisions { get; set; } = new();

    [JsonPropertyName("bills")]
    public List<PurchaseOrderBillDto> Bills { get; set; } = new();
}

/// <summary>
/// Request body for adding a line; because Label is ignored by the serializer, only item_id,
/// item_type and qty are sent.
/// </summary>
public sealed class PurchaseOrderAddLineRequest
{
    [JsonPropertyName("item_id")]
    public int ItemId { get; set; }

    [JsonPropertyName("item_type")]
    public string ItemType { get; set; } = "";

    [JsonPropertyName("qty")]
    public decimal Qty { get; set; }

    /// <summary>Untuk tampilan UI saja — tidak dikirim ke API.</summary>
    [JsonIgnore]
    public string Label { get; set; } = "";
}

/// <summary>Baris di daftar usulan / barang diajukan / barang diterima.</summary>
public sealed class PurchaseOrderLineDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("item_type")]
    public string? ItemType { get; set; }

    [JsonPropertyName("item_id")]
    public int ItemId { get; set; }

    [JsonPropertyName("qty_ordered")]
    public decimal QtyOrdered { get; set; }

    /// <summary>
    /// Null here is why IsPurchaseLine falls back to QtyOrdered: approved null with ordered 5
    /// counts as a purchase line, while approved 0 with ordered 5 does not, since the approved
    /// value overrides.
    /// </summary>
    [JsonPropertyName("qty_approved")]
    public decimal? QtyApproved { get; set; }

    [JsonPropertyName("qty_received")]
    public decimal QtyReceived { get; set; }

    [JsonPropertyName("qty_remaining")]
    public decimal QtyRemaining { get; set; }

    /// <summary>
    /// The received, target and remaining quantities are each split into a PO part and a restock
    /// part as sent by the server; nothing here reconciles them with the totals above.
    /// </summary>
    [JsonPropertyName("qty_received_po")]
    public decimal QtyReceivedPo { get; set; }

    [JsonPropertyName("qty_received_restock")]
    public decimal QtyReceivedRestock { get; set; }

    [JsonPropertyName("qty_po_target")]
    public decimal QtyPoTarget { get; set; }

    [JsonPropertyName("qty_restock_target")]
    public decimal QtyRestockTarget { get; set; }

    [JsonPropertyName("qty_remaining_po")]
    public decimal QtyRemainingPo { get; set; }

    [JsonPropertyName("qty_remaining_restock")]
    public decimal QtyRemainingRestock { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>Baris dari SPO pelanggan — hanya tambah stok, tanpa selisih ke kasir.</summary>
    [JsonIgnore]
    public bool IsSalesPoLine { get; set; }

    /// <summary>Baris yang benar-benar dibeli (qty disetujui / dipesan &gt; 0), bukan baris yang dibatalkan ke 0.</summary>
    [JsonIgnore]
    public bool IsPurchaseLine => (QtyApproved ?? QtyOrdered) > 0;

    /// <summary>
    /// Nullable, so an absent or null count stays distinct from a counted zero.
    /// </summary>
    [JsonPropertyName("qty_counted")]
    public decimal? QtyCounted { get; set; }

    [JsonPropertyName("count_notes")]
    public string? CountNotes { get; set; }

    [JsonPropertyName("counted_by")]
    public string? CountedBy { get; set; }

    [JsonPropertyName("counted_at")]
    public DateTimeOffset? CountedAt { get; set; }
}
