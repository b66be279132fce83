/*
 * Models for the order and sales APIs. PaginatedResponse wraps any list page together with status
 * counts and filter options. OrderListItem is one order row; its display members (money in id-ID
 * format, local dates, a normalized WhatsApp number, and which buttons to show) are computed on
 * every read from the deserialized fields. DateGroupLabel and ShowDateHeader are not read from
 * JSON and must be set by the caller after loading. The remaining classes are the order detail
 * with its line items and the result payloads for quantity changes, deletion, courier booking and
 * SPK creation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

/// <summary>Halaman daftar dari API (order toko, order website, cek pembayaran).</summary>
public sealed class PaginatedResponse<T>
{
    [JsonPropertyName("data")]
    public List<T> Items { get; set; } = new();

    [JsonPropertyName("total")]
    public int Total { get; set; }

    /// <summary>
    /// PerPage and CurrentPage default to 20 and 1 when the response omits them.
    /// </summary>
    [JsonPropertyName("per_page")]
    public int PerPage { get; set; } = 20;

    [JsonPropertyName("current_page")]
    public int CurrentPage { get; set; } = 1;

    /// <summary>Hitungan per status untuk label chip filter.</summary>
    [JsonPropertyName("counts")]
    public Dictionary<string, int>? Counts { get; set; }

    [JsonPropertyName("cashiers")]
    public List<OrderCashierOption> Cashiers { get; set; } = new();

    /// <summary>
    /// Sale channels use the same id-and-name option type as cashiers.
    /// </summary>
    [JsonPropertyName("sale_channels")]
    public List<OrderCashierOption> SaleChannels { get; set; } = new();

    [JsonPropertyName("selected_user_id")]
    public int? SelectedUserId { get; set; }
}

/// <summary>Pilihan filter (sales / kasir / channel penjualan).</summary>
public sealed class OrderCashierOption
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Returns just the name, so the option appears as its name wherever it is turned into text.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class OrderBiteshipInfo
{
    /// <summary>Pelanggan memilih kurir Biteship saat checkout.</summary>
    [JsonPropertyName("available")]
    public bool Available { get; set; }

    [JsonPropertyName("booked")]
    public bool Booked { get; set; }

    [JsonPropertyName("tracking_number")]
    public string? TrackingNumber { get; set; }

    [JsonPropertyName("status_label")]
    public string? StatusLabel { get; set; }

    [JsonPropertyName("courier")]
    public string? Courier { get; set; }
}

/// <summary>Satu baris daftar order (nota POS toko / marketplace).</summary>
public sealed class OrderListItem
{
    /// <summary>
    /// A single shared id-ID culture used by every row for money and due-date formatting.
    /// </summary>
    private static readonly CultureInfo IdCulture = CultureInfo.GetCultureInfo("id-ID");

    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("invoice_number")]
    public string InvoiceNumber { get; set; } = string.Empty;

    [JsonPropertyName("customer")]
    public string? Customer { get; set; }

    [JsonPropertyName("customer_phone")]
    public string? CustomerPhone { get; set; }

    [JsonPropertyName("cashier_name")]
    public string? CashierName { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("completed_at")]
    public DateTimeOffset? CompletedAt { get; set; }

    /// <summary>Tanggal tampilan di daftar (tanggal nota).</summary>
    [JsonPropertyName("list_date")]
    public DateTimeOffset? ListDate { get; set; }

    /// <summary>
    /// Money fields are decimals and are formatted through Money().
    /// </summary>
    [JsonPropertyName("total")]
    public decimal Total { get; set; }

    [JsonPropertyName("paid_amount")]
    public decimal PaidAmount { get; set; }

    [JsonPropertyName("remaining_due")]
    public decimal RemainingDue { get; set; }

    [JsonPropertyName("payment_method")]
    public string? PaymentMethod { get; set; }

    [JsonPropertyName("payment_status")]
    public string? PaymentStatus { get; set; }

    [JsonPropertyName("status_label")]
    public string? StatusLabel { get; set; }

    /// <summary>"full", "dp", "installment", "tempo".</summary>
    [JsonPropertyName("payment_path")]
    public string? PaymentPath { get; set; }

    [JsonPropertyName("is_down_payment")]
    public bool IsDownPayment { get; set; }

    [JsonPropertyName("was_installment")]
    public bool WasInstallment { get; set; }

    [JsonPropertyName("is_tempo")]
    public bool IsTempo { get; set; }

    [JsonPropertyName("is_tempo_overdue")]
    public bool IsTempoOverdue { get; set; }

    [JsonPropertyName("tempo_due_at")]
    public DateTimeOffset? TempoDueAt { get; set; }

    [JsonPropertyName("can_collect_payment")]
    public bool CanCollectPayment { get; set; }

    [JsonPropertyName("can_reorder")]
    public bool CanReorder { get; set; }

    [JsonPropertyName("pos_draft_id")]
    public int? PosDraftId { get; set; }

    [JsonPropertyName("parent_sale_id")]
    public int? ParentSaleId { get; set; }

    [JsonPropertyName("parent_invoice_number")]
    public string? ParentInvoiceNumber { get; set; }

    [JsonPropertyName("has_family_parts")]
    public bool HasFamilyParts { get; set; }

    [JsonPropertyName("is_marketplace_channel")]
    public bool IsMarketplaceChannel { get; set; }

    [JsonPropertyName("requires_production")]
    public bool RequiresProduction { get; set; }

    [JsonPropertyName("has_spk")]
    public bool HasSpk { get; set; }

    [JsonPropertyName("first_spk_id")]
    public int? FirstSpkId { get; set; }

    /// <summary>
    /// SpkNumbers starts as an empty list when the key is missing.
    /// </summary>
    [JsonPropertyName("spk_numbers")]
    public List<string> SpkNumbers { get; set; } = new();

    /// <summary>
    /// Starts as an empty object when the key is absent, so the courier button properties can read
    /// its flags without a null check.
    /// </summary>
    [JsonPropertyName("biteship")]
    public OrderBiteshipInfo Biteship { get; set; } = new();

    [JsonPropertyName("payments")]
    public List<OrderPaymentItem> Payments { get; set; } = new();

    /// <summary>Header grup tanggal (diisi view, bukan dari server).</summary>
    [JsonIgnore]
    public string DateGroupLabel { get; set; } = string.Empty;

    /// <summary>True hanya pada baris pertama per grup tanggal.</summary>
    [JsonIgnore]
    public bool ShowDateHeader { get; set; }

    /// <summary>
    /// Uses the first date present, in the order ListDate, CreatedAt, CompletedAt. It converts that
    /// date to local time and writes it as yyyy-MM-dd with the invariant culture. The result is an
    /// empty string when all three are null.
    /// </summary>
    [JsonIgnore]
    public string DateKey =>
        (ListDate ?? CreatedAt ?? CompletedAt)?.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;

    [JsonIgnore]
    public string TotalLabel => Money(Total);

    [JsonIgnore]
    public string PaidAmountLabel => Money(PaidAmount);

    [JsonIgnore]
    public string RemainingDueLabel => Money(RemainingDue);

    [JsonIgnore]
    public string TempoDueLabel =>
        TempoDueAt is { } due ? due.ToLocalTime().ToString("dd/MM/yyyy", IdCulture) : string.Empty;

    [JsonIgnore]
    public string CashierLabel =>
        string.IsNullOrWhiteSpace(CashierName) ? "—" : CashierName.Trim();

    /// <summary>Nomor WA pelanggan (hanya digit, awalan 62).</summary>
    [JsonIgnore]
    public string WhatsAppPhoneDigits
    {
        get
        {
            // Keeps only digits, then rewrites the prefix. A leading 0 is replaced by 62, a
            // leading 8 gets 62 in front, and any other start is left as it is. Example: "0812-34"
            // gives "081234", which becomes "6281234".
            var digits = new string((CustomerPhone ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.StartsWith('0'))
                digits = "62" + digits[1..];
            else if (digits.StartsWith('8'))
                digits = "62" + digits;
            return digits;
        }
    }

    /// <summary>
    /// Needs at least 10 digits after normalization, so "6281234" (7 digits) hides the button.
    /// </summary>
    [JsonIgnore]
    public bool ShowWhatsAppButton => WhatsAppPhoneDigits.Length >= 10;

    [JsonIgnore]
    public bool ShowReorderButton => CanReorder;

    /// <summary>
    /// Shown when Biteship booking is available or already done. The label switches to "Status
    /// kurir" once booked, and the shipping label button appears only after booking.
    /// </summary>
    [JsonIgnore]
    public bool ShowBookCourierButton => Biteship.Available || Biteship.Booked;

    [JsonIgnore]
    public string BookCourierLabel => Biteship.Booked ? "Status kurir" : "Pesan kurir";

    [JsonIgnore]
    public bool ShowShippingLabelButton => Biteship.Booked;

    /// <summary>
    /// Shown for orders that already have an SPK or that need production. The label reads "Buka
    /// SPK" for an existing SPK and "Buat SPK" otherwise.
    /// </summary>
    [JsonIgnore]
    public bool ShowSpkButton => HasSpk || RequiresProduction;

    [JsonIgnore]
    public string SpkButtonLabel => HasSpk ? "Buka SPK" : "Buat SPK";

    /// <summary>
    /// Uses "N0" with id-ID, so there are no decimals and dots group thousands: 1500000 becomes
    /// "Rp1.500.000".
    /// </summary>
    private static string Money(decimal value) => "Rp" + value.ToString("N0", IdCulture);
}

public sealed class OrderDetailResponse
{
    /// <summary>
    /// Null when the response has no sale.
    /// </summary>
    [JsonPropertyName("sale")]
    public OrderDetail? Sale { get; set; }
}

/// <summary>Detail nota untuk ubah qty / ukuran.</summary>
public sealed class OrderDetail
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("invoice_number")]
    public string InvoiceNumber { get; set; } = string.Empty;

    [JsonPropertyName("customer")]
    public string? Customer { get; set; }

    [JsonPropertyName("subtotal")]
    public decimal Subtotal { get; set; }

    [JsonPropertyName("discount")]
    public decimal Discount { get; set; }

    [JsonPropertyName("tax")]
    public decimal Tax { get; set; }

    [JsonPropertyName("shipping_fee")]
    public decimal ShippingFee { get; set; }

    [JsonPropertyName("total")]
    public decimal Total { get; set; }

    [JsonPropertyName("paid_amount")]
    public decimal PaidAmount { get; set; }

    [JsonPropertyName("items")]
    public List<OrderDetailItem> Items { get; set; } = new();
}

public sealed class OrderDetailItem
{
    /// <summary>sale_detail_id.</summary>
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("product_id")]
    public int? ProductId { get; set; }

    [JsonPropertyName("product_variant_id")]
    public int? ProductVariantId { get; set; }

    [JsonPropertyName("pos_addon_id")]
    public int? PosAddonId { get; set; }

    [JsonPropertyName("size")]
    public string? Size { get; set; }

    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("unit_price")]
    public decimal UnitPrice { get; set; }

    [JsonPropertyName("discount")]
    public decimal Discount { get; set; }

    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }
}

public sealed class OrderQtyAdjustResult
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Nullable, so a result can carry a message without a new total.
    /// </summary>
    [JsonPropertyName("total")]
    public decimal? Total { get; set; }
}

public sealed class OrderDeleteResult
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    /// <summary>
    /// Ok and NeedsToken are separate flags, each false when absent.
    /// </summary>
    [JsonPropertyName("needs_token")]
    public bool NeedsToken { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

public sealed class OrderBookBiteshipResponse
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// The booked sale comes back in the same shape as a list row.
    /// </summary>
    [JsonPropertyName("sale")]
    public OrderListItem? Sale { get; set; }
}

public sealed class CreateSpkFromOrderResult
{
    [JsonPropertyName("spk_id")]
    public int SpkId { get; set; }

    [JsonPropertyName("spk_number")]
    public string? SpkNumber { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
