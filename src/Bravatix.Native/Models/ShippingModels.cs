/*
 * Models for the logistics shipping endpoints. The dashboard response carries group cards with
 * counters, recent sales and chart series. The per-sale work response bundles the sale state,
 * prefilled courier and tracking values, a warehouse-ready flag and the Biteship booking state.
 * ShippingHistoryItem is one shipped order and adds a customer label fallback. Nested objects and
 * lists start as non-null empty values when their keys are missing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

/// <summary>Response GET logistics/shipping/dashboard.</summary>
public sealed class ShippingDashboardResponse
{
    [JsonPropertyName("groups")]
    public List<ShippingGroupCard> Groups { get; set; } = new();

    /// <summary>
    /// Recent sales reuse LogisticsSaleItem, and the daily chart reuses WarehouseDailyPoint.
    /// </summary>
    [JsonPropertyName("recent")]
    public List<LogisticsSaleItem> Recent { get; set; } = new();

    [JsonPropertyName("charts")]
    public ShippingChartsDto Charts { get; set; } = new();
}

/// <summary>Kartu jalur kirim: offline, shopee, tiktok.</summary>
public sealed class ShippingGroupCard
{
    /// <summary>
    /// Key defaults to "offline" when the JSON omits it.
    /// </summary>
    [JsonPropertyName("key")]
    public string Key { get; set; } = "offline";

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Each counter is 0 when its key is absent.
    /// </summary>
    [JsonPropertyName("waiting")]
    public int Waiting { get; set; }

    [JsonPropertyName("no_tracking")]
    public int NoTracking { get; set; }

    [JsonPropertyName("shipped_today")]
    public int ShippedToday { get; set; }

    [JsonPropertyName("shipped_week")]
    public int ShippedWeek { get; set; }
}

public sealed class ShippingChartsDto
{
    [JsonPropertyName("daily")]
    public List<WarehouseDailyPoint> Daily { get; set; } = new();

    [JsonPropertyName("channels")]
    public List<ShippingRankItem> Channels { get; set; } = new();

    [JsonPropertyName("couriers")]
    public List<ShippingRankItem> Couriers { get; set; } = new();
}

public sealed class ShippingRankItem
{
    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Each ranking entry pairs a label with an integer count.
    /// </summary>
    [JsonPropertyName("value")]
    public int Value { get; set; }
}

/// <summary>Satu nota yang sudah dikirim / diantar / dijemput.</summary>
public sealed class ShippingHistoryItem
{
    [JsonPropertyName("sale_id")]
    public int SaleId { get; set; }

    [JsonPropertyName("invoice_number")]
    public string? InvoiceNumber { get; set; }

    [JsonPropertyName("customer")]
    public string? Customer { get; set; }

    [JsonPropertyName("sales_name")]
    public string? SalesName { get; set; }

    [JsonPropertyName("ship_group")]
    public string? ShipGroup { get; set; }

    [JsonPropertyName("tracking_number")]
    public string? TrackingNumber { get; set; }

    [JsonPropertyName("courier")]
    public string? Courier { get; set; }

    [JsonPropertyName("shipped_at")]
    public DateTimeOffset? ShippedAt { get; set; }

    /// <summary>
    /// A blank or whitespace customer shows "Tanpa nama pelanggan"; the ! only silences the
    /// nullable warning. Unlike computed members in the other models it has no JsonIgnore, so it is
    /// written out if this object is serialized.
    /// </summary>
    public string CustomerLabel => string.IsNullOrWhiteSpace(Customer) ? "Tanpa nama pelanggan" : Customer!;
}

/// <summary>Response GET logistics/shipping/{saleId} (juga hasil book/refresh Biteship).</summary>
public sealed class ShippingWorkResponse
{
    /// <summary>
    /// Sale, Prefill and Biteship start as empty objects when their keys are missing.
    /// </summary>
    [JsonPropertyName("sale")]
    public ShippingSaleDto Sale { get; set; } = new();

    [JsonPropertyName("prefill")]
    public ShippingPrefillDto Prefill { get; set; } = new();

    /// <summary>
    /// False when the key is absent.
    /// </summary>
    [JsonPropertyName("warehouse_ready")]
    public bool WarehouseReady { get; set; }

    [JsonPropertyName("biteship")]
    public ShippingBiteshipDto Biteship { get; set; } = new();
}

public sealed class ShippingSaleDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("invoice_number")]
    public string? InvoiceNumber { get; set; }

    [JsonPropertyName("customer")]
    public string? Customer { get; set; }

    [JsonPropertyName("shipping_status")]
    public string? ShippingStatus { get; set; }

    [JsonPropertyName("fulfillment_type")]
    public string? FulfillmentType { get; set; }

    [JsonPropertyName("ship_group")]
    public string? ShipGroup { get; set; }

    [JsonPropertyName("tracking_number")]
    public string? TrackingNumber { get; set; }

    [JsonPropertyName("label_verified")]
    public bool LabelVerified { get; set; }
}

public sealed class ShippingPrefillDto
{
    /// <summary>
    /// Courier and Tracking start as empty strings, while LabelUrl stays null when absent.
    /// </summary>
    [JsonPropertyName("courier")]
    public string Courier { get; set; } = string.Empty;

    [JsonPropertyName("tracking")]
    public string Tracking { get; set; } = string.Empty;

    [JsonPropertyName("label_url")]
    public string? LabelUrl { get; set; }
}

public sealed class ShippingBiteshipDto
{
    [JsonPropertyName("booked")]
    public bool Booked { get; set; }

    /// <summary>
    /// Booked and CanBook are separate flags. Status, Reason and Link are optional strings stored
    /// as received.
    /// </summary>
    [JsonPropertyName("can_book")]
    public bool CanBook { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("status_label")]
    public string? StatusLabel { get; set; }

    [JsonPropertyName("tracking_number")]
    public string? TrackingNumber { get; set; }

    [JsonPropertyName("link")]
    public string? Link { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}
