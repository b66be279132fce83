/*
 * Describes a sales dashboard payload read with System.Text.Json: a header with period, range and
 * selected user, summary counts, per-type and top-item lists, channel lists, two fixed marketplace
 * totals and chart series. Every nested object and list is created up front, so a payload missing
 * a section still yields empty values rather than nulls. Property defaults apply only when a key
 * is absent, because an explicit JSON null overwrites reference-typed defaults.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class SalesDashboardResponse
{
    /// <summary>
    /// Title and Period fall back to fixed strings, and From, To and RangeLabel to empty strings,
    /// only when the payload omits those keys.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; set; } = "Dashboard Sales";

    [JsonPropertyName("period")]
    public string Period { get; set; } = "month";

    [JsonPropertyName("from")]
    public string From { get; set; } = "";

    [JsonPropertyName("to")]
    public string To { get; set; } = "";

    [JsonPropertyName("range_label")]
    public string RangeLabel { get; set; } = "";

    [JsonPropertyName("generated_at_label")]
    public string? GeneratedAtLabel { get; set; }

    /// <summary>
    /// Nullable, so a missing or null id stays null instead of becoming 0, and 0 stays
    /// distinguishable from no value.
    /// </summary>
    [JsonPropertyName("selected_user_id")]
    public int? SelectedUserId { get; set; }

    [JsonPropertyName("selected_user_name")]
    public string? SelectedUserName { get; set; }

    /// <summary>
    /// Defaults to true, so a payload that omits the flag is read as showing amounts.
    /// </summary>
    [JsonPropertyName("show_amounts")]
    public bool ShowAmounts { get; set; } = true;

    [JsonPropertyName("sales_people")]
    public List<SalesDashboardPerson> SalesPeople { get; set; } = new();

    [JsonPropertyName("summary")]
    public SalesDashboardSummary Summary { get; set; } = new();

    [JsonPropertyName("by_type")]
    public List<SalesDashboardTypeRow> ByType { get; set; } = new();

    [JsonPropertyName("top_produk")]
    public List<SalesDashboardTopItem> TopProduk { get; set; } = new();

    [JsonPropertyName("top_jasa")]
    public List<SalesDashboardTopItem> TopJasa { get; set; } = new();

    /// <summary>
    /// Defaults to 10 when absent; nothing here trims TopProduk or TopJasa to this count.
    /// </summary>
    [JsonPropertyName("top_limit")]
    public int TopLimit { get; set; } = 10;

    [JsonPropertyName("channels")]
    public List<SalesDashboardChannel> Channels { get; set; } = new();

    [JsonPropertyName("sale_channels")]
    public List<SalesDashboardChannel> SaleChannels { get; set; } = new();

    /// <summary>
    /// Shopee and Tiktok are fixed properties, unlike the open-ended Channels and SaleChannels
    /// lists.
    /// </summary>
    [JsonPropertyName("marketplace")]
    public SalesDashboardMarketplace Marketplace { get; set; } = new();

    [JsonPropertyName("charts")]
    public SalesDashboardCharts Charts { get; set; } = new();
}

public sealed class SalesDashboardSummary
{
    /// <summary>
    /// Transactions is an int, so a fractional JSON number here fails deserialization, while the
    /// decimal quantities accept fractions.
    /// </summary>
    [JsonPropertyName("transactions")]
    public int Transactions { get; set; }

    [JsonPropertyName("produk_qty")]
    public decimal ProdukQty { get; set; }

    [JsonPropertyName("jasa_qty")]
    public decimal JasaQty { get; set; }

    [JsonPropertyName("total_qty")]
    public decimal TotalQty { get; set; }
}

public sealed class SalesDashboardMarketplace
{
    [JsonPropertyName("shopee")]
    public SalesDashboardMarketplaceChannel Shopee { get; set; } = new();

    [JsonPropertyName("tiktok")]
    public SalesDashboardMarketplaceChannel Tiktok { get; set; } = new();
}

public sealed class SalesDashboardMarketplaceChannel
{
    [JsonPropertyName("transactions")]
    public int Transactions { get; set; }

    /// <summary>
    /// ItemQty is decimal like the summary quantities, while the chart series below use double.
    /// </summary>
    [JsonPropertyName("item_qty")]
    public decimal ItemQty { get; set; }
}

public sealed class SalesDashboardCharts
{
    /// <summary>
    /// Labels and values are separate lists and nothing here enforces equal lengths, so code
    /// pairing them by index must check counts; for example, three labels with two values leave the
    /// third label unmatched.
    /// </summary>
    [JsonPropertyName("sale_channel_labels")]
    public List<string> SaleChannelLabels { get; set; } = new();

    [JsonPropertyName("sale_channel_txn_values")]
    public List<double> SaleChannelTxnValues { get; set; } = new();

    [JsonPropertyName("sale_channel_qty_values")]
    public List<double> SaleChannelQtyValues { get; set; } = new();

    [JsonPropertyName("sale_channel_omzet_values")]
    public List<double> SaleChannelOmzetValues { get; set; } = new();

    [JsonPropertyName("produk_jasa_labels")]
    public List<string> ProdukJasaLabels { get; set; } = new();

    [JsonPropertyName("produk_jasa_values")]
    public List<double> ProdukJasaValues { get; set; } = new();

    [JsonPropertyName("marketplace_labels")]
    public List<string> MarketplaceLabels { get; set; } = new();

    [JsonPropertyName("marketplace_txn_values")]
    public List<double> MarketplaceTxnValues { get; set; } = new();

    [JsonPropertyName("marketplace_qty_values")]
    public List<double> MarketplaceQtyValues { get; set; } = new();

    [JsonPropertyName("daily_labels")]
    public List<string> DailyLabels { get; set; } = new();

    [JsonPropertyName("daily_offline")]
    public List<double> DailyOffline { get; set; } = new();

    [JsonPropertyName("daily_website")]
    public List<double> DailyWebsite { get; set; } = new();

    [JsonPropertyName("daily_shopee")]
    public List<double> DailyShopee { get; set; } = new();

    [JsonPropertyName("daily_tiktok")]
    public List<double> DailyTiktok { get; set; } = new();

    [JsonPropertyName("hourly_labels")]
    public List<string> HourlyLabels { get; set; } = new();

    [JsonPropertyName("hourly_values")]
    public List<double> HourlyValues { get; set; } = new();

    /// <summary>
    /// PeakHour may be null while PeakHourLabel defaults to empty and PeakHourCount to 0, so a
    /// payload without a peak still deserializes.
    /// </summary>
    [JsonPropertyName("peak_hour")]
    public string? PeakHour { get; set; }

    [JsonPropertyName("peak_hour_label")]
    public string PeakHourLabel { get; set; } = "";

    [JsonPropertyName("peak_hour_count")]
    public int PeakHourCount { get; set; }
}
