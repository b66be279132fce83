/*
 * Holds the deserialized compliment report: a response with the date range, an optional selected
 * user, the sales-people list, a per-giver breakdown, the grand total and one row per sale. Money
 * arrives both as decimals and as preformatted labels. The Display properties are excluded from
 * JSON and pass each label through AccountingAmountPrivacy.Text, so views should bind to them
 * rather than to the raw labels.
 */
using System.Text.Json.Serialization;
using Bravatix.Native.Services;

namespace Bravatix.Native.Models;

/// <summary>
/// One sale in the report. String fields default to empty and money labels to "Rp0", so a key
/// missing from the JSON still leaves a displayable value rather than null.
/// </summary>
public sealed class AccountingComplimentRow
{
    [JsonPropertyName("sale_id")]
    public int SaleId { get; set; }

    [JsonPropertyName("invoice_number")]
    public string InvoiceNumber { get; set; } = "";

    [JsonPropertyName("when")]
    public string When { get; set; } = "";

    [JsonPropertyName("giver")]
    public string Giver { get; set; } = "";

    [JsonPropertyName("receiver")]
    public string Receiver { get; set; } = "";

    [JsonPropertyName("receiver_phone")]
    public string ReceiverPhone { get; set; } = "";

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "";

    /// <summary>
    /// The numeric amount is kept alongside AmountLabel. What the view shows comes from AmountLabel
    /// through DisplayAmountLabel, not from formatting this value.
    /// </summary>
    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("amount_label")]
    public string AmountLabel { get; set; } = "Rp0";

    /// <summary>
    /// Recomputed on every read from AmountLabel alone, and marked JsonIgnore so it is never
    /// written back when the object is serialized.
    /// </summary>
    [JsonIgnore]
    public string DisplayAmountLabel =>
        AccountingAmountPrivacy.Text(AmountLabel);

    /// <summary>
    /// Both discounts are plain decimals with no label or Display counterpart in this class.
    /// </summary>
    [JsonPropertyName("order_discount")]
    public decimal OrderDiscount { get; set; }

    [JsonPropertyName("item_discount")]
    public decimal ItemDiscount { get; set; }

    [JsonPropertyName("subtotal_label")]
    public string SubtotalLabel { get; set; } = "Rp0";

    [JsonIgnore]
    public string DisplaySubtotalLabel =>
        AccountingAmountPrivacy.Text(SubtotalLabel);

    [JsonPropertyName("total_label")]
    public string TotalLabel { get; set; } = "Rp0";

    [JsonIgnore]
    public string DisplayTotalLabel =>
        AccountingAmountPrivacy.Text(TotalLabel);

    [JsonPropertyName("paid_label")]
    public string PaidLabel { get; set; } = "Rp0";

    [JsonIgnore]
    public string DisplayPaidLabel =>
        AccountingAmountPrivacy.Text(PaidLabel);

    [JsonPropertyName("items_label")]
    public string ItemsLabel { get; set; } = "";

    [JsonPropertyName("detail")]
    public string Detail { get; set; } = "";
}

/// <summary>
/// Report envelope whose lists start empty, so an omitted key yields an empty collection that views
/// can enumerate without a null check.
/// </summary>
public sealed class AccountingComplimentResponse
{
    [JsonPropertyName("from")]
    public string From { get; set; } = "";

    [JsonPropertyName("to")]
    public string To { get; set; } = "";

    [JsonPropertyName("range_label")]
    public string RangeLabel { get; set; } = "";

    /// <summary>
    /// Nullable, so an absent or null selection deserializes as null rather than 0.
    /// </summary>
    [JsonPropertyName("selected_user_id")]
    public int? SelectedUserId { get; set; }

    [JsonPropertyName("selected_user_name")]
    public string? SelectedUserName { get; set; }

    [JsonPropertyName("sales_people")]
    public List<AccountingComplimentPerson> SalesPeople { get; set; } = [];

    [JsonPropertyName("total")]
    public decimal Total { get; set; }

    [JsonPropertyName("total_label")]
    public string TotalLabel { get; set; } = "Rp0";

    /// <summary>TotalLabel sesuai mode privasi.</summary>
    [JsonIgnore]
    public string DisplayTotalLabel =>
        AccountingAmountPrivacy.Text(TotalLabel);

    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("by_giver")]
    public List<AccountingComplimentGiver> ByGiver { get; set; } = [];

    [JsonPropertyName("rows")]
    public List<AccountingComplimentRow> Rows { get; set; } = [];
}
