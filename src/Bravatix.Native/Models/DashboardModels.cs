/*
 * Sales, operations and team-performance dashboard shapes, deserialized through snake_case
 * JsonPropertyName keys. A few display strings are derived on each read: share and quantity labels
 * use the id-ID culture, so the decimal separator is a comma. OpsDashboardStat.ValueLabel turns a
 * value that may arrive as a number or as text into a grouped number with an optional suffix. The
 * option and employee types override ToString so list controls show their Label or Name. Each
 * TeamPerformance row type carries UserId and Name plus its own counters.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class SalesDashboardPerson
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

/// <summary>Porsi item produk / jasa di periode.</summary>
public sealed class SalesDashboardTypeRow
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("qty")]
    public decimal Qty { get; set; }

    [JsonPropertyName("share_percent")]
    public decimal SharePercent { get; set; }

    /// <summary>
    /// One decimal place at most, using id-ID formatting: 12.34 gives "12,3%" and 40 gives "40%".
    /// </summary>
    [JsonIgnore]
    public string ShareLabel => SharePercent.ToString("0.#", CultureInfo.GetCultureInfo("id-ID")) + "%";
}

/// <summary>Satu baris produk / jasa terlaris.</summary>
public sealed class SalesDashboardTopItem
{
    [JsonPropertyName("rank")]
    public int Rank { get; set; }

    /// <summary>
    /// Nullable, so a top item need not link to a product.
    /// </summary>
    [JsonPropertyName("product_id")]
    public int? ProductId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("qty")]
    public decimal Qty { get; set; }

    [JsonPropertyName("total")]
    public decimal Total { get; set; }

    /// <summary>
    /// Ranks of zero or below show an en dash instead of a number; 3 shows "3".
    /// </summary>
    [JsonIgnore]
    public string RankLabel => Rank > 0 ? Rank.ToString(CultureInfo.InvariantCulture) : "–";

    /// <summary>
    /// Up to two decimals with id-ID formatting, so 2.5 gives "2,5 item" and 3 gives "3 item".
    /// </summary>
    [JsonIgnore]
    public string QtyLabel => Qty.ToString("0.##", CultureInfo.GetCultureInfo("id-ID")) + " item";
}

/// <summary>Ringkasan per channel penjualan (offline, website, Shopee, TikTok Shop, ...).</summary>
public sealed class SalesDashboardChannel
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("transactions")]
    public int Transactions { get; set; }

    [JsonPropertyName("item_qty")]
    public decimal ItemQty { get; set; }

    /// <summary>
    /// A decimal amount; Transactions and ItemQty beside it are counts.
    /// </summary>
    [JsonPropertyName("omzet")]
    public decimal Omzet { get; set; }
}

/// <summary>Dashboard ringkas berupa kartu angka (<c>production/dashboard</c>).</summary>
public sealed class OpsDashboardResponse
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("stats")]
    public List<OpsDashboardStat> Stats { get; set; } = new();
}

public sealed class OpsDashboardStat
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// May arrive as a number, string or bool; the converter turns any of them into text.
    /// </summary>
    [JsonPropertyName("value")]
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string Value { get; set; } = string.Empty;

    [JsonPropertyName("suffix")]
    public string? Suffix { get; set; }

    [JsonIgnore]
    public string ValueLabel
    {
        get
        {
            // The text is parsed with invariant rules and then formatted for id-ID, so
            // "1234567.891" becomes "1.234.567,89" and "1,234" becomes "1.234". Text that does not
            // parse, such as "true", passes through unchanged.
            var text = decimal.TryParse(Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
                ? number.ToString("#,##0.##", CultureInfo.GetCultureInfo("id-ID"))
                : Value;
            // The suffix is added after a space only when it is not blank: "5" with suffix "pcs"
            // gives "5 pcs".
            return string.IsNullOrWhiteSpace(Suffix) ? text : $"{text} {Suffix}";
        }
    }
}

public sealed class TeamPerformanceDivisionOption
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Returns Label, so combo boxes list the division labels.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class TeamPerformanceEmployee
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("division")]
    public string Division { get; set; } = string.Empty;

    /// <summary>
    /// Returns Name, so employee pickers show the display name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class TeamPerformanceSalesRow
{
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("orders")]
    public int Orders { get; set; }

    [JsonPropertyName("omzet")]
    public decimal Omzet { get; set; }

    [JsonPropertyName("items_qty")]
    public decimal ItemsQty { get; set; }

    [JsonPropertyName("discounts")]
    public decimal Discounts { get; set; }

    /// <summary>
    /// Taken from the server; this class does not compute it from Omzet and Orders.
    /// </summary>
    [JsonPropertyName("avg_ticket")]
    public decimal AvgTicket { get; set; }
}

public sealed class TeamPerformanceDesignRow
{
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Integer counters, zero when absent.
    /// </summary>
    [JsonPropertyName("layout_done")]
    public int LayoutDone { get; set; }

    [JsonPropertyName("in_progress")]
    public int InProgress { get; set; }
}

public sealed class TeamPerformanceProductionRow
{
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("module")]
    public string Module { get; set; } = string.Empty;

    [JsonPropertyName("jobs_done")]
    public int JobsDone { get; set; }

    /// <summary>
    /// A decimal, unlike the integer JobsDone.
    /// </summary>
    [JsonPropertyName("qty_done")]
    public decimal QtyDone { get; set; }
}

public sealed class TeamPerformanceWarehouseRow
{
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Integer counters from the server.
    /// </summary>
    [JsonPropertyName("pick_lines")]
    public int PickLines { get; set; }

    [JsonPropertyName("picks_done")]
    public int PicksDone { get; set; }
}

public sealed class TeamPerformanceShippingRow
{
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("shipped")]
    public int Shipped { get; set; }
}

/// <summary>Rincian per nota / pekerjaan untuk satu karyawan.</summary>
public sealed class TeamPerformanceItemRow
{
    /// <summary>
    /// Date and Ref stay as text, not parsed.
    /// </summary>
    [JsonPropertyName("date")]
    public string Date { get; set; } = string.Empty;

    [JsonPropertyName("ref")]
    public string Ref { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("qty")]
    public decimal Qty { get; set; }

    /// <summary>
    /// Qty and Amount are decimals, zero when missing.
    /// </summary>
    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }
}
