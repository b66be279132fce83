/*
 * Holds website-order data read from a JSON API and turns it into display text for order cards and
 * payment history rows. Money is shown in the id-ID number format with an "Rp" prefix, and
 * timestamps are shown in the machine's local time. Missing values usually show as "—".
 * DateGroupLabel and ShowDateHeader are not mapped from the server and must be filled in by the
 * caller, and DateLabel changes its format once DateGroupLabel is set.
 */
using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class OrderPaymentItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    [JsonPropertyName("kind_label")]
    public string? KindLabel { get; set; }

    [JsonPropertyName("payment_method")]
    public string? PaymentMethod { get; set; }

    [JsonPropertyName("payment_method_label")]
    public string? PaymentMethodLabel { get; set; }

    [JsonPropertyName("paid_at")]
    public DateTimeOffset? PaidAt { get; set; }

    [JsonPropertyName("balance_after")]
    public decimal? BalanceAfter { get; set; }

    [JsonPropertyName("payment_status_after")]
    public string? PaymentStatusAfter { get; set; }

    [JsonPropertyName("recorded_by")]
    public int? RecordedBy { get; set; }

    [JsonPropertyName("recorded_by_name")]
    public string? RecordedByName { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    /// <summary>
    /// N0 in id-ID uses a dot as the thousands separator and prints no decimals, so 150000 gives
    /// "Rp150.000".
    /// </summary>
    public string AmountLabel =>
        "Rp" + Amount.ToString("N0", CultureInfo.GetCultureInfo("id-ID"));

    public string PaidAtLabel =>
        PaidAt.HasValue
            ? PaidAt.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("id-ID"))
            : "—";

    public string KindDisplay
    {
        get
        {
            // A label that is blank or only whitespace is skipped, but Kind is returned as it is,
            // so an empty Kind gives an empty string and only a null Kind falls back to
            // "Pembayaran".
            if (!string.IsNullOrWhiteSpace(KindLabel))
                return KindLabel;
            return Kind ?? "Pembayaran";
        }
    }

    public string MethodDisplay
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(PaymentMethodLabel))
                return PaymentMethodLabel;
            // The raw method is trimmed and lowercased before matching, so " Cash " gives "Tunai"
            // and whitespace alone gives "—". A "va_" prefix keeps its suffix in upper case, so
            // "va_abc" gives "VA ABC". Any other value is returned as received, without trimming.
            var raw = (PaymentMethod ?? "").Trim().ToLowerInvariant();
            return raw switch
            {
                "cash" => "Tunai",
                "transfer" => "Transfer Bank",
                "qris" => "QRIS",
                "debit" => "Kartu Debit",
                "credit" => "Kartu Kredit",
                "" => "—",
                _ when raw.StartsWith("va_", StringComparison.Ordinal) =>
                    "VA " + raw[3..].ToUpperInvariant(),
                _ => PaymentMethod ?? "—"
            };
        }
    }

    /// <summary>
    /// The name is trimmed here, unlike CustomerLabel and PhoneLabel, which return their text
    /// unchanged.
    /// </summary>
    public string RecorderLabel =>
        !string.IsNullOrWhiteSpace(RecordedByName)
            ? RecordedByName.Trim()
            : "—";

    /// <summary>
    /// This gives an empty string rather than "—" when there is no balance, so nothing is shown for
    /// it.
    /// </summary>
    public string BalanceAfterLabel =>
        BalanceAfter.HasValue
            ? "Sisa Rp" + BalanceAfter.Value.ToString("N0", CultureInfo.GetCultureInfo("id-ID"))
            : string.Empty;
}

public sealed class WebsiteOrderListItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("invoice_number")]
    public string? InvoiceNumber { get; set; }

    [JsonPropertyName("customer_name")]
    public string? CustomerName { get; set; }

    [JsonPropertyName("customer_phone")]
    public string? CustomerPhone { get; set; }

    [JsonPropertyName("customer_email")]
    public string? CustomerEmail { get; set; }

    /// <summary>
    /// Unlike the decimal payment amounts, the total is an int, so System.Text.Json cannot read a
    /// fractional JSON number into it.
    /// </summary>
    [JsonPropertyName("amount_total")]
    public int AmountTotal { get; set; }

    [JsonPropertyName("payment_status")]
    public string? PaymentStatus { get; set; }

    [JsonPropertyName("payment_status_label")]
    public string? PaymentStatusLabel { get; set; }

    [JsonPropertyName("payment_method")]
    public string? PaymentMethod { get; set; }

    [JsonPropertyName("shipping_label")]
    public string? ShippingLabel { get; set; }

    [JsonPropertyName("paid_at")]
    public DateTimeOffset? PaidAt { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    /// <summary>Nomor kompak untuk kartu (sama seperti nomor order).</summary>
    [JsonPropertyName("payment_code")]
    public string PaymentCode { get; set; } = string.Empty;

    /// <summary>URL web staf dari API (preferred untuk Invoice).</summary>
    [JsonPropertyName("summary_url")]
    public string? SummaryUrl { get; set; }

    /// <summary>URL web staf Work Order dari API.</summary>
    [JsonPropertyName("nota_url")]
    public string? NotaUrl { get; set; }

    [JsonPropertyName("track_url")]
    public string? TrackUrl { get; set; }

    public string DateLabel
    {
        get
        {
            // Here no culture is given, so the "/" and ":" separators come from the current
            // culture, while PaidAtLabel always uses id-ID.
            var local = CreatedAt?.ToLocalTime();
            if (!local.HasValue) return "—";
            // When the row belongs to a date group, the date already appears in the group header,
            // so only "HH:mm" is shown. Without a group the full "dd/MM/yyyy HH:mm" is shown.
            if (!string.IsNullOrWhiteSpace(DateGroupLabel))
                return local.Value.ToString("HH:mm");
            return local.Value.ToString("dd/MM/yyyy HH:mm");
        }
    }

    /// <summary>Header grup tanggal (diisi VM, bukan dari server).</summary>
    public string DateGroupLabel { get; set; } = string.Empty;

    /// <summary>True hanya pada baris pertama per grup tanggal.</summary>
    public bool ShowDateHeader { get; set; }

    /// <summary>Baris kedua di bawah nomor: nomor + waktu saat kartu collapsed.</summary>
    public string CodeSubLabel =>
        !string.IsNullOrWhiteSpace(InvoiceNumber)
            ? $"{InvoiceNumber}, {DateLabel}"
            : DateLabel;

    public string CustomerLabel =>
        string.IsNullOrWhiteSpace(CustomerName) ? "—" : CustomerName;

    public string PhoneLabel =>
        string.IsNullOrWhiteSpace(CustomerPhone) ? "—" : CustomerPhone;

    public string TotalLabel =>
        "Rp" + AmountTotal.ToString("N0", CultureInfo.GetCultureInfo("id-ID"));

    /// <summary>
    /// Only null falls through, so an empty PaymentStatusLabel is shown as empty instead of falling
    /// back to PaymentStatus.
    /// </summary>
    public string StatusLabel =>
        PaymentStatusLabel ?? PaymentStatus ?? "—";

    /// <summary>
    /// This shows day, month and time without the year, in the current culture, and is empty when
    /// PaidAt is null.
    /// </summary>
    public string PaidLabel =>
        PaidAt.HasValue ? "Bayar " + PaidAt.Value.ToLocalTime().ToString("dd/MM HH:mm") : "";

    /// <summary>
    /// Gives a trimmed, lowercased form of the status for comparisons, with an empty string when
    /// the status is null.
    /// </summary>
    public string StatusKey =>
        (PaymentStatus ?? "").Trim().ToLowerInvariant();

    /// <summary>Metode bayar + pengiriman — satu slot info di kartu.</summary>
    public string MethodLabel
    {
        get
        {
            // The method is uppercased but not trimmed. For example, "qris" with shipping "Kurir"
            // gives "QRIS, Kurir", and if only one part is present, that part is returned alone.
            var pm = string.IsNullOrWhiteSpace(PaymentMethod) ? "" : PaymentMethod.ToUpperInvariant();
            var ship = string.IsNullOrWhiteSpace(ShippingLabel) ? "" : ShippingLabel;
            if (pm == "" && ship == "") return "—";
            if (pm == "") return ship;
            if (ship == "") return pm;
            return $"{pm}, {ship}";
        }
    }
}
