/*
 * Response and option shapes for the accounting endpoints, deserialized through snake_case
 * JsonPropertyName keys. Money arrives as decimal, and the JSON-ignored amount labels all format
 * it through AccountingAmountPrivacy.Money, so displayed amounts share one formatter; chart series
 * are plain double lists instead. Receivable items add derived date values plus two settable,
 * JSON-ignored fields that hold grouping state set on the client. FlexibleStringConverter, applied
 * to OptionItem.Value and OpsDashboardStat.Value, lets a string property accept a string, number,
 * bool, null, object or array from the server.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bravatix.Native.Services;

namespace Bravatix.Native.Models;

/// <summary>Ringkasan beranda akuntansi (<c>accounting/summary</c>).</summary>
public sealed class AccountingSummaryResponse
{
    /// <summary>
    /// Server-formatted text, used as is.
    /// </summary>
    [JsonPropertyName("period_label")]
    public string PeriodLabel { get; set; } = string.Empty;

    [JsonPropertyName("tax_regime")]
    public string TaxRegime { get; set; } = string.Empty;

    /// <summary>
    /// Starts empty, so a response without cards shows none rather than failing on null.
    /// </summary>
    [JsonPropertyName("cards")]
    public List<AccountingSummaryCard> Cards { get; set; } = new();

    /// <summary>
    /// A decimal total taken from the server, not summed here from receivable rows.
    /// </summary>
    [JsonPropertyName("receivables_total")]
    public decimal ReceivablesTotal { get; set; }

    /// <summary>
    /// Integer count, zero when the key is missing.
    /// </summary>
    [JsonPropertyName("incomplete_bukti")]
    public int IncompleteBukti { get; set; }

    /// <summary>
    /// Null when the summary carries no compliment block.
    /// </summary>
    [JsonPropertyName("compliment")]
    public AccountingComplimentResponse? Compliment { get; set; }

    /// <summary>
    /// Null when absent; callers must check it before reading the totals.
    /// </summary>
    [JsonPropertyName("balance_sheet")]
    public AccountingBalanceSheetResponse? BalanceSheet { get; set; }

    /// <summary>
    /// Null when the summary has no chart data.
    /// </summary>
    [JsonPropertyName("charts")]
    public AccountingChartsPayload? Charts { get; set; }
}

/// <summary>Deret grafik akuntansi (harian, beban per kategori, metode bayar).</summary>
public sealed class AccountingChartsPayload
{
    /// <summary>
    /// The daily labels and each daily_* series arrive as separate lists; nothing in this class
    /// checks that their lengths match.
    /// </summary>
    [JsonPropertyName("daily_labels")]
    public List<string> DailyLabels { get; set; } = new();

    /// <summary>
    /// Chart values are doubles rather than decimals, unlike the money fields elsewhere in this
    /// file.
    /// </summary>
    [JsonPropertyName("daily_revenue")]
    public List<double> DailyRevenue { get; set; } = new();

    [JsonPropertyName("daily_net_profit")]
    public List<double> DailyNetProfit { get; set; } = new();

    [JsonPropertyName("daily_cash_in")]
    public List<double> DailyCashIn { get; set; } = new();

    [JsonPropertyName("daily_cash_out")]
    public List<double> DailyCashOut { get; set; } = new();

    /// <summary>
    /// Expense labels and values are two separate lists with no length check here.
    /// </summary>
    [JsonPropertyName("expense_labels")]
    public List<string> ExpenseLabels { get; set; } = new();

    [JsonPropertyName("expense_values")]
    public List<double> ExpenseValues { get; set; } = new();

    /// <summary>
    /// Same separate-list layout as the expense series.
    /// </summary>
    [JsonPropertyName("payment_labels")]
    public List<string> PaymentLabels { get; set; } = new();

    [JsonPropertyName("payment_values")]
    public List<double> PaymentValues { get; set; } = new();
}

/// <summary>
/// Only an id and a display name.
/// </summary>
public sealed class AccountingComplimentPerson
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

public sealed class AccountingComplimentGiver
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Count is an integer and Total a decimal; both are zero when missing.
    /// </summary>
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("total")]
    public decimal Total { get; set; }

    /// <summary>
    /// Recomputed from Total on every read. No change notification is raised, so a binding will not
    /// refresh by itself if Total changes.
    /// </summary>
    [JsonIgnore]
    public string TotalLabel => AccountingAmountPrivacy.Money(Total);
}

/// <summary>Pilihan combo (kategori pengeluaran, metode bayar).</summary>
public sealed class OptionItem
{
    /// <summary>
    /// Through FlexibleStringConverter, a server value of 3 or "3" both end up as "3", so
    /// comparisons against string values work either way.
    /// </summary>
    [JsonPropertyName("value")]
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string Value { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Returns Label, so a combo box that shows items without a display path shows the label text
    /// rather than the type name.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class AccountingExpenseItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// Kept as the server's date text and not parsed here.
    /// </summary>
    [JsonPropertyName("expense_date")]
    public string ExpenseDate { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// Nullable display text, while Category itself defaults to an empty string.
    /// </summary>
    [JsonPropertyName("category_label")]
    public string? CategoryLabel { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// A decimal, so amounts keep exact cents through deserialization.
    /// </summary>
    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("payment_method")]
    public string? PaymentMethod { get; set; }

    [JsonPropertyName("reference_no")]
    public string? ReferenceNo { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>
    /// Null when the expense has no receipt.
    /// </summary>
    [JsonPropertyName("receipt_url")]
    public string? ReceiptUrl { get; set; }

    /// <summary>
    /// Formatted from Amount on every read through the shared money formatter.
    /// </summary>
    [JsonIgnore]
    public string AmountLabel => AccountingAmountPrivacy.Money(Amount);
}

/// <summary>
/// CurrentPage and LastPage default to 1, and PerPage and Total to 0, so a response without paging
/// reads as a single page.
/// </summary>
public sealed class AccountingPageMeta
{
    [JsonPropertyName("current_page")]
    public int CurrentPage { get; set; } = 1;

    [JsonPropertyName("last_page")]
    public int LastPage { get; set; } = 1;

    [JsonPropertyName("per_page")]
    public int PerPage { get; set; }

    [JsonPropertyName("total")]
    public int Total { get; set; }
}

public sealed class AccountingExpensesResponse
{
    [JsonPropertyName("data")]
    public List<AccountingExpenseItem> Data { get; set; } = new();

    /// <summary>
    /// Constructed up front, so Meta is never null when the key is absent.
    /// </summary>
    [JsonPropertyName("meta")]
    public AccountingPageMeta Meta { get; set; } = new();

    /// <summary>
    /// Option lists come in the same response as the page of expenses; both start empty.
    /// </summary>
    [JsonPropertyName("categories")]
    public List<OptionItem> Categories { get; set; } = new();

    [JsonPropertyName("payment_methods")]
    public List<OptionItem> PaymentMethods { get; set; } = new();
}

/// <summary>Baris label + total (omzet per channel / metode bayar, beban per kategori).</summary>
public sealed class AccountingReportChannelRow
{
    /// <summary>
    /// This class is reused for ExpensesByCategory, RevenueByChannel and RevenueByPayment, so every
    /// row's key is read from "channel" whatever it groups by.
    /// </summary>
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("total")]
    public decimal Total { get; set; }

    /// <summary>
    /// Formatted from Total on each read.
    /// </summary>
    [JsonIgnore]
    public string TotalLabel => AccountingAmountPrivacy.Money(Total);
}

public sealed class AccountingReportResponse
{
    /// <summary>
    /// From and To stay as the server's text and are not parsed here.
    /// </summary>
    [JsonPropertyName("from")]
    public string From { get; set; } = string.Empty;

    [JsonPropertyName("to")]
    public string To { get; set; } = string.Empty;

    [JsonPropertyName("revenue")]
    public decimal Revenue { get; set; }

    [JsonPropertyName("cogs")]
    public decimal Cogs { get; set; }

    [JsonPropertyName("gross_profit")]
    public decimal GrossProfit { get; set; }

    [JsonPropertyName("total_expenses")]
    public decimal TotalExpenses { get; set; }

    [JsonPropertyName("net_profit")]
    public decimal NetProfit { get; set; }

    /// <summary>
    /// Taken as sent; this class does not derive it from NetProfit and Revenue.
    /// </summary>
    [JsonPropertyName("net_margin")]
    public decimal NetMargin { get; set; }

    [JsonPropertyName("cash_in")]
    public decimal CashIn { get; set; }

    [JsonPropertyName("cash_out")]
    public decimal CashOut { get; set; }

    /// <summary>
    /// The server's figure; this class does not compute it as CashIn minus CashOut.
    /// </summary>
    [JsonPropertyName("net_cash_flow")]
    public decimal NetCashFlow { get; set; }

    /// <summary>
    /// The three breakdown lists start empty when their keys are missing.
    /// </summary>
    [JsonPropertyName("expenses_by_category")]
    public List<AccountingReportChannelRow> ExpensesByCategory { get; set; } = new();

    [JsonPropertyName("revenue_by_channel")]
    public List<AccountingReportChannelRow> RevenueByChannel { get; set; } = new();

    [JsonPropertyName("revenue_by_payment")]
    public List<AccountingReportChannelRow> RevenueByPayment { get; set; } = new();

    [JsonPropertyName("products_sold")]
    public List<AccountingProductSoldRow> ProductsSold { get; set; } = new();

    /// <summary>
    /// Null when the report has no chart data.
    /// </summary>
    [JsonPropertyName("charts")]
    public AccountingChartsPayload? Charts { get; set; }

    /// <summary>
    /// Each amount label is formatted again on every read from its decimal field through the same
    /// formatter.
    /// </summary>
    [JsonIgnore] public string RevenueLabel => AccountingAmountPrivacy.Money(Revenue);
    [JsonIgnore] public string CogsLabel => AccountingAmountPrivacy.Money(Cogs);
    [JsonIgnore] public string GrossProfitLabel => AccountingAmountPrivacy.Money(GrossProfit);
    [JsonIgnore] public string TotalExpensesLabel => AccountingAmountPrivacy.Money(TotalExpenses);
    [JsonIgnore] public string NetProfitLabel => AccountingAmountPrivacy.Money(NetProfit);
    [JsonIgnore] public string CashInLabel => AccountingAmountPrivacy.Money(CashIn);
    [JsonIgnore] public string CashOutLabel => AccountingAmountPrivacy.Money(CashOut);
    [JsonIgnore] public string NetCashFlowLabel => AccountingAmountPrivacy.Money(NetCashFlow);
}

/// <summary>Kelompok umur piutang (0-30, 31-60, ...).</summary>
public sealed class AccountingReceivableBucket
{
    /// <summary>
    /// Key identifies the bucket and Label is its display text, both defaulting to empty.
    /// </summary>
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("total")]
    public decimal Total { get; set; }

    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonIgnore]
    public string TotalLabel => AccountingAmountPrivacy.Money(Total);
}

public sealed class AccountingReceivableItem
{
    /// <summary>
    /// One unpaid or partly paid sale.
    /// </summary>
    [JsonPropertyName("sale_id")]
    public int SaleId { get; set; }

    [JsonPropertyName("invoice_number")]
    public string InvoiceNumber { get; set; } = string.Empty;

    /// <summary>
    /// Raw text that InvoiceDateValue parses; null or unreadable text gives a null date.
    /// </summary>
    [JsonPropertyName("invoice_date")]
    public string? InvoiceDate { get; set; }

    [JsonPropertyName("customer_name")]
    public string CustomerName { get; set; } = string.Empty;

    [JsonPropertyName("total")]
    public decimal Total { get; set; }

    [JsonPropertyName("paid")]
    public decimal Paid { get; set; }

    /// <summary>
    /// Taken from the server; this class does not compute it as Total minus Paid.
    /// </summary>
    [JsonPropertyName("outstanding")]
    public decimal Outstanding { get; set; }

    /// <summary>
    /// An integer day count supplied by the server.
    /// </summary>
    [JsonPropertyName("aging_days")]
    public int AgingDays { get; set; }

    /// <summary>
    /// Formatted from Outstanding on each read.
    /// </summary>
    [JsonIgnore]
    public string OutstandingLabel => AccountingAmountPrivacy.Money(Outstanding);

    /// <summary>Tanggal invoice (lokal) bila bisa dibaca.</summary>
    [JsonIgnore]
    public DateTime? InvoiceDateValue =>
        DateTime.TryParse(InvoiceDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d)
            ? d
            : null;

    /// <summary>
    /// InvoiceDateValue is computed, so this re-parses InvoiceDate on every read. Invariant
    /// "yyyy-MM-dd" keys sort as text in date order, and a null or unreadable date gives "", so all
    /// such items share one empty key.
    /// </summary>
    [JsonIgnore]
    public string DateKey => InvoiceDateValue?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Not from JSON: false after deserialization until client code sets it while grouping rows by
    /// DateKey.
    /// </summary>
    [JsonIgnore]
    public bool ShowDateHeader { get; set; }

    /// <summary>
    /// Also client-set, and empty until then.
    /// </summary>
    [JsonIgnore]
    public string DateGroupLabel { get; set; } = string.Empty;
}

public sealed class AccountingReceivablesResponse
{
    /// <summary>
    /// Total and Count come straight from the server rather than being summed over Items.
    /// </summary>
    [JsonPropertyName("total")]
    public decimal Total { get; set; }

    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("buckets")]
    public List<AccountingReceivableBucket> Buckets { get; set; } = new();

    [JsonPropertyName("items")]
    public List<AccountingReceivableItem> Items { get; set; } = new();

    /// <summary>
    /// Money-formatted from Total.
    /// </summary>
    [JsonIgnore]
    public string TotalLabel => AccountingAmountPrivacy.Money(Total);

    /// <summary>
    /// Only Count decides the text: 0 gives the fixed "Tidak ada piutang", and any other count is
    /// formatted N0 under the current culture and followed by TotalLabel.
    /// </summary>
    [JsonIgnore]
    public string CountLabel => Count == 0
        ? "Tidak ada piutang"
        : $"{Count:N0} invoice belum lunas, {TotalLabel}";
}

/// <summary>Satu akun di neraca.</summary>
public sealed class AccountingBalanceLine
{
    /// <summary>
    /// Nullable, since a line may have no code.
    /// </summary>
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// One account amount as a decimal.
    /// </summary>
    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonIgnore]
    public string AmountLabel => AccountingAmountPrivacy.Money(Amount);
}

/// <summary>
/// The totals come from the server and are not summed from the three lists here. Only TotalAssets
/// and TotalEquity have formatted labels.
/// </summary>
public sealed class AccountingBalanceSheetResponse
{
    /// <summary>
    /// The as-of date as text, not parsed.
    /// </summary>
    [JsonPropertyName("as_of")]
    public string AsOf { get; set; } = string.Empty;

    [JsonPropertyName("assets")]
    public List<AccountingBalanceLine> Assets { get; set; } = new();

    [JsonPropertyName("liabilities")]
    public List<AccountingBalanceLine> Liabilities { get; set; } = new();

    [JsonPropertyName("equity")]
    public List<AccountingBalanceLine> Equity { get; set; } = new();

    [JsonPropertyName("total_assets")]
    public decimal TotalAssets { get; set; }

    [JsonPropertyName("total_liabilities")]
    public decimal TotalLiabilities { get; set; }

    [JsonPropertyName("total_equity")]
    public decimal TotalEquity { get; set; }

    [JsonIgnore]
    public string TotalAssetsLabel => AccountingAmountPrivacy.Money(TotalAssets);

    [JsonIgnore]
    public string TotalEquityLabel => AccountingAmountPrivacy.Money(TotalEquity);
}

/// <summary>Paket pajak bulanan (<c>accounting/tax-pack</c>).</summary>
public sealed class AccountingTaxPackResponse
{
    /// <summary>
    /// The default is evaluated when the object is built, so a response without month or year
    /// reports the local month and year at the time it is deserialized.
    /// </summary>
    [JsonPropertyName("month")]
    public int Month { get; set; } = DateTime.Today.Month;

    [JsonPropertyName("year")]
    public int Year { get; set; } = DateTime.Today.Year;

    [JsonPropertyName("period_label")]
    public string PeriodLabel { get; set; } = string.Empty;

    [JsonPropertyName("tax_regime")]
    public string TaxRegime { get; set; } = string.Empty;

    /// <summary>
    /// Integer count, zero when absent.
    /// </summary>
    [JsonPropertyName("incomplete_bukti")]
    public int IncompleteBukti { get; set; }

    /// <summary>
    /// Decimal amounts; each has a matching label below.
    /// </summary>
    [JsonPropertyName("revenue")]
    public decimal Revenue { get; set; }

    [JsonPropertyName("total_expenses")]
    public decimal TotalExpenses { get; set; }

    [JsonPropertyName("receivables_total")]
    public decimal ReceivablesTotal { get; set; }

    /// <summary>
    /// Each label formats its decimal through the shared money formatter on every read.
    /// </summary>
    [JsonIgnore] public string RevenueLabel => AccountingAmountPrivacy.Money(Revenue);
    [JsonIgnore] public string TotalExpensesLabel => AccountingAmountPrivacy.Money(TotalExpenses);
    [JsonIgnore] public string ReceivablesTotalLabel => AccountingAmountPrivacy.Money(ReceivablesTotal);
}

/// <summary>Baca nilai JSON apa pun (string, angka, bool) sebagai teks.</summary>
public sealed class FlexibleStringConverter : JsonConverter<string>
{
    /// <summary>
    /// Without this, the serializer would assign null for a JSON null without calling Read; with
    /// it, Read runs and turns null into an empty string.
    /// </summary>
    public override bool HandleNull => true;

    /// <summary>
    /// Converts whatever token the reader is on into text, so the target property is never null
    /// after reading.
    /// </summary>
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                // A string token is returned as is, with an empty string as the fallback in place
                // of null.
                return reader.GetString() ?? string.Empty;
            case JsonTokenType.Number:
                // Integers go through Int64, so 42 becomes "42". A value such as 1.5 fails
                // TryGetInt64 and is read as a decimal, giving "1.5". The invariant culture keeps
                // the separator a dot.
                return reader.TryGetInt64(out var l)
                    ? l.ToString(CultureInfo.InvariantCulture)
                    : reader.GetDecimal().ToString(CultureInfo.InvariantCulture);
            // Booleans become the lowercase literals "true" and "false", not bool.ToString()'s
            // "True".
            case JsonTokenType.True:
                return "true";
            case JsonTokenType.False:
                return "false";
            // Reached only because HandleNull is true.
            case JsonTokenType.Null:
                return string.Empty;
            default:
                // Objects and arrays are parsed as a whole, which moves the reader past the value,
                // and their JSON text is returned as written; the document is disposed only after
                // the text has been copied out.
                using (var doc = JsonDocument.ParseValue(ref reader))
                {
                    return doc.RootElement.GetRawText();
                }
        }
    }

    /// <summary>
    /// Always writes a JSON string, so a value that was read from the number 42 is written back as
    /// "42", not 42.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        => writer.WriteStringValue(value);
}
