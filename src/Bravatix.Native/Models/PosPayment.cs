/*
 * Plain data shapes for point-of-sale payment and shipping, mapped to snake_case JSON keys through
 * System.Text.Json attributes. The list of payment methods is read as PosPaymentMethod items, each
 * of which works out a mode, a channel and a button group from its raw fields. The same pattern
 * covers the transfer and QRIS details and the shipping settings. Shipping quotes are requested
 * with PosShippingRatesRequest, and each quote that comes back is a PosShippingRate with a
 * ready-made label for a pick list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class PosPaymentMethodsResponse
{
    /// <summary>
    /// Starts as an empty list, so a response without a "methods" key gives zero methods, not null.
    /// </summary>
    [JsonPropertyName("methods")]
    public List<PosPaymentMethod> Methods { get; set; } = new();
}

public sealed class PosPaymentMethod
{
    [JsonPropertyName("value")]
    public string Value { get; set; } = "cash";

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    /// <summary>
    /// An explicit Mode wins after it is trimmed and lowercased. Otherwise the mode comes from
    /// Value: " QRIS " gives "qris" and "va_bca" gives "va". Every other value, including "cash",
    /// "tempo" and "member", falls through to "instant".
    /// </summary>
    public string EffectiveMode
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Mode))
                return Mode.Trim().ToLowerInvariant();
            var value = (Value ?? "").Trim().ToLowerInvariant();
            if (value == "qris")
                return "qris";
            if (value == "transfer")
                return "transfer";
            if (value.StartsWith("va_", StringComparison.Ordinal))
                return "va";
            return "instant";
        }
    }

    /// <summary>
    /// An explicit Channel wins. Otherwise the channel is whatever follows "va_", so " VA_BNI"
    /// gives "bni", and any non-VA value gives an empty string. This does not look at Mode, so a
    /// Mode of "va" with a plain Value still has no channel.
    /// </summary>
    public string EffectiveChannel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Channel))
                return Channel.Trim().ToLowerInvariant();
            var value = (Value ?? "").Trim().ToLowerInvariant();
            return value.StartsWith("va_", StringComparison.Ordinal) ? value[3..] : "";
        }
    }

    /// <summary>
    /// Value is trimmed and compared without regard to case; a null Value is treated as empty and
    /// gives false.
    /// </summary>
    public bool IsCash => string.Equals((Value ?? "").Trim(), "cash", StringComparison.OrdinalIgnoreCase);

    public bool IsTempo => string.Equals((Value ?? "").Trim(), "tempo", StringComparison.OrdinalIgnoreCase);

    /// <summary>Bayar pakai saldo member (bukan pembayaran kas/non-tunai biasa).</summary>
    public bool IsMember => string.Equals((Value ?? "").Trim(), "member", StringComparison.OrdinalIgnoreCase);

    /// <summary>Bisa dipakai melunasi nota tempo / cicilan (bukan tempo lagi, bukan saldo member).</summary>
    public bool CanSettleTempo => !IsTempo && !IsMember;

    /// <summary>Jenis untuk label teks (bawah kolom nominal).</summary>
    public string KindLabel => IsTempo ? "Bayar nanti" : (IsCash ? "Tunai" : "Non-tunai");

    /// <summary>Kunci grup tombol (sesuai urutan arsitektur terminal Bravatix).</summary>
    public string SectionKey
    {
        // Cash and tempo are checked before the mode, so a cash method that carries Mode "qris" is
        // still grouped under "tunai". Member has no group of its own: Value "member" with no Mode
        // becomes "instant" and then "kartu".
        get
        {
            if (IsCash) return "tunai";
            if (IsTempo) return "tempo";
            return EffectiveMode switch
            {
                "qris" => "qris",
                "va" => "va",
                "transfer" => "transfer",
                _ => "kartu"
            };
        }
    }

    /// <summary>
    /// Follows SectionKey one-to-one, and its fallback "Kartu" matches SectionKey's "kartu"
    /// default.
    /// </summary>
    public string SectionLabel => SectionKey switch
    {
        "tunai" => "Tunai",
        "tempo" => "Tagihan menyusul",
        "qris" => "QRIS / scan",
        "va" => "Virtual Account",
        "transfer" => "Transfer bank",
        _ => "Kartu"
    };
}

/// <summary>
/// Ready and QrisReady are two separate flags, so the bank fields and the QRIS fields are each
/// judged on their own flag.
/// </summary>
public sealed class PosTransferInfoResponse
{
    [JsonPropertyName("ready")]
    public bool Ready { get; set; }

    [JsonPropertyName("bank_name")]
    public string? BankName { get; set; }

    [JsonPropertyName("account_name")]
    public string? AccountName { get; set; }

    [JsonPropertyName("account_number")]
    public string? AccountNumber { get; set; }

    [JsonPropertyName("hint")]
    public string? Hint { get; set; }

    [JsonPropertyName("qris_label")]
    public string? QrisLabel { get; set; }

    [JsonPropertyName("qris_image_url")]
    public string? QrisImageUrl { get; set; }

    [JsonPropertyName("qris_ready")]
    public bool QrisReady { get; set; }
}

/// <summary>Konfigurasi pengiriman (ongkir) dari Bravatix Settings Commerce.</summary>
public sealed class PosShippingConfigResponse
{
    [JsonPropertyName("ready")]
    public bool Ready { get; set; }

    [JsonPropertyName("google_maps_api_key")]
    public string? GoogleMapsApiKey { get; set; }

    [JsonPropertyName("map_picker_url")]
    public string? MapPickerUrl { get; set; }

    /// <summary>
    /// Nullable, so when the coordinates are absent they stay null and are not read as 0,0.
    /// </summary>
    [JsonPropertyName("origin_latitude")]
    public double? OriginLatitude { get; set; }

    [JsonPropertyName("origin_longitude")]
    public double? OriginLongitude { get; set; }
}

/// <summary>Body permintaan rate ongkir.</summary>
public sealed class PosShippingRatesRequest
{
    [JsonPropertyName("address")]
    public string? Address { get; set; }

    [JsonPropertyName("postal_code")]
    public string PostalCode { get; set; } = "";

    [JsonPropertyName("latitude")]
    public double? Latitude { get; set; }

    [JsonPropertyName("longitude")]
    public double? Longitude { get; set; }

    [JsonPropertyName("items")]
    public List<PosShippingRateItem> Items { get; set; } = new();

    /// <summary>
    /// A decimal total sent next to the items, because each item carries only a quantity.
    /// </summary>
    [JsonPropertyName("items_total")]
    public decimal ItemsTotal { get; set; }
}

public sealed class PosShippingRateItem
{
    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }
}

/// <summary>Opsi tarif satu kurir/service (normalized untuk tampilan di POS).</summary>
public sealed class PosShippingRate
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("courier")]
    public string Courier { get; set; } = "";

    [JsonPropertyName("courier_name")]
    public string CourierName { get; set; } = "";

    [JsonPropertyName("service")]
    public string Service { get; set; } = "";

    [JsonPropertyName("service_name")]
    public string ServiceName { get; set; } = "";

    /// <summary>
    /// An int, so a price is a whole number, and the label prints it with no decimals.
    /// </summary>
    [JsonPropertyName("price")]
    public int Price { get; set; }

    [JsonPropertyName("duration")]
    public string? Duration { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>Format ringkas untuk list pilihan: "JNE, Reguler (1-2 hari) — Rp 12.000".</summary>
    public string DisplayLabel
    {
        // For example, "JNE", "Reguler", Duration "1-2 hari" and Price 12000 give "JNE, Reguler
        // (1-2 hari) — Rp 12,000". The thousands separator comes from the current culture. A
        // Duration that is blank or only spaces drops the brackets.
        get
        {
            if (!string.IsNullOrWhiteSpace(Duration))
                return $"{CourierName}, {ServiceName} ({Duration}) — Rp {Price:N0}";
            return $"{CourierName}, {ServiceName} — Rp {Price:N0}";
        }
    }
}
