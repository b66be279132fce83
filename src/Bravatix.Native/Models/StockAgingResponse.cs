/*
 * Describes a stock-aging payload with grouping and stale-threshold settings, totals, bucket rows
 * and item rows. Group and StaleAfterDays take their defaults only when their keys are absent, and
 * the totals object and both lists start non-null.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class StockAgingResponse
{
    [JsonPropertyName("history_since_label")]
    public string? HistorySinceLabel { get; set; }

    [JsonPropertyName("group")]
    public string Group { get; set; } = "product";

    [JsonPropertyName("stale_after_days")]
    public int StaleAfterDays { get; set; } = 30;

    [JsonPropertyName("can_see_value")]
    public bool CanSeeValue { get; set; }

    [JsonPropertyName("matching")]
    public int Matching { get; set; }

    [JsonPropertyName("limit")]
    public int Limit { get; set; }

    [JsonPropertyName("totals")]
    public StockAgingTotals Totals { get; set; } = new();

    [JsonPropertyName("buckets")]
    public List<StockAgingBucket> Buckets { get; set; } = new();

    [JsonPropertyName("items")]
    public List<StockAgingItem> Items { get; set; } = new();
}

public sealed class StockAgingTotals
{
    /// <summary>
    /// Unit counts are int and quantities double, so a fractional unit count fails deserialization
    /// while fractional quantities read normally.
    /// </summary>
    [JsonPropertyName("units")]
    public int Units { get; set; }

    [JsonPropertyName("qty")]
    public double Qty { get; set; }

    [JsonPropertyName("stale_units")]
    public int StaleUnits { get; set; }

    [JsonPropertyName("stale_qty")]
    public double StaleQty { get; set; }

    [JsonPropertyName("never_units")]
    public int NeverUnits { get; set; }

    [JsonPropertyName("never_qty")]
    public double NeverQty { get; set; }

    /// <summary>
    /// Value and StaleValue are nullable, so they can be null or missing while the unit and
    /// quantity counts still read as numbers.
    /// </summary>
    [JsonPropertyName("value")]
    public double? Value { get; set; }

    [JsonPropertyName("stale_value")]
    public double? StaleValue { get; set; }
}
