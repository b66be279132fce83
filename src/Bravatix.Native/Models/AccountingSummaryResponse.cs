/*
 * Describes one summary card from the accounting endpoint and derives what the view needs: whether
 * a detail button appears, plus the privacy-filtered value and hint.
 */
using System.Text.Json.Serialization;
using System.Windows;
using Bravatix.Native.Services;

namespace Bravatix.Native.Models;

public sealed class AccountingSummaryCard
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string Value { get; set; } = string.Empty;

    [JsonPropertyName("hint")]
    public string Hint { get; set; } = string.Empty;

    [JsonPropertyName("alert")]
    public bool Alert { get; set; }

    /// <summary>
    /// True only for the card keyed "compliment", compared case-insensitively, so "Compliment" also
    /// matches.
    /// </summary>
    [JsonIgnore]
    public bool ShowDetailButton =>
        string.Equals(Key, "compliment", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The "incomplete_bukti" card shows Value unchanged, while every other key passes through
    /// AccountingAmountPrivacy.Text.
    /// </summary>
    [JsonIgnore]
    public string DisplayValue =>
        string.Equals(Key, "incomplete_bukti", StringComparison.OrdinalIgnoreCase)
            ? Value
            : AccountingAmountPrivacy.Text(Value);

    [JsonIgnore]
    public string DisplayHint =>
        AccountingAmountPrivacy.Text(Hint);
}
