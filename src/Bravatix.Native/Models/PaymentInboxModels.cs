/*
 * Models for a payment inbox and for customer name preview lines, mapped to snake_case JSON
 * fields. A list item holds raw server fields and derives card text from them: status flags,
 * customer, phone, method and total labels. The status flags compare a trimmed, lowercased status
 * key. The confirm result wraps an ok flag, a message and an optional updated item. Preview lines
 * read either as plain strings or as styled objects through the converter, which writes them back
 * as objects.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class PaymentInboxListItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// Defaults to "pos" when the JSON omits it. SourceDisplay shows it only when source_label is
    /// null; an empty label still wins.
    /// </summary>
    [JsonPropertyName("source")]
    public string Source { get; set; } = "pos";

    [JsonPropertyName("source_label")]
    public string? SourceLabel { get; set; }

    [JsonPropertyName("ref")]
    public string Ref { get; set; } = string.Empty;

    [JsonPropertyName("invoice_number")]
    public string? InvoiceNumber { get; set; }

    [JsonPropertyName("customer_name")]
    public string? CustomerName { get; set; }

    [JsonPropertyName("customer_phone")]
    public string? CustomerPhone { get; set; }

    [JsonPropertyName("sales_name")]
    public string? SalesName { get; set; }

    /// <summary>
    /// Whole-rupiah amount. TotalLabel groups it with id-ID separators, so 1500000 becomes
    /// "Rp1.500.000".
    /// </summary>
    [JsonPropertyName("amount_total")]
    public int AmountTotal { get; set; }

    [JsonPropertyName("paid_amount")]
    public int PaidAmount { get; set; }

    [JsonPropertyName("payment_method")]
    public string? PaymentMethod { get; set; }

    [JsonPropertyName("payment_method_label")]
    public string? PaymentMethodLabel { get; set; }

    /// <summary>
    /// Raw value as received. The Is*Status flags test the normalized StatusKey instead, so " PAID
    /// " counts as paid.
    /// </summary>
    [JsonPropertyName("status_key")]
    public string? StatusKeyRaw { get; set; }

    [JsonPropertyName("status_label")]
    public string? StatusLabel { get; set; }

    [JsonPropertyName("payment_note")]
    public string? PaymentNote { get; set; }

    [JsonPropertyName("payment_proof_url")]
    public string? PaymentProofUrl { get; set; }

    [JsonPropertyName("can_confirm")]
    public bool CanConfirm { get; set; }

    [JsonPropertyName("summary_url")]
    public string? SummaryUrl { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("paid_at")]
    public DateTimeOffset? PaidAt { get; set; }

    /// <summary>Key status lowercase dari status_key.</summary>
    public string StatusKey => (StatusKeyRaw ?? "").Trim().ToLowerInvariant();

    /// <summary>Tanggal tampil dalam waktu lokal.</summary>
    public string DateLabel =>
        CreatedAt?.ToLocalTime().ToString(string.IsNullOrWhiteSpace(DateGroupLabel) ? "dd/MM/yyyy HH:mm" : "HH:mm") ?? "—";

    /// <summary>
    /// These two carry no JSON name mapping and are for grouping the list by date.
    /// </summary>
    public bool ShowDateHeader { get; set; }
    /// <summary>
    /// When non-blank, DateLabel drops to "HH:mm" because the date is shown elsewhere. When blank,
    /// DateLabel gives "dd/MM/yyyy HH:mm". With no CreatedAt it gives "—".
    /// </summary>
    public string DateGroupLabel { get; set; } = string.Empty;

    /// <summary>
    /// Prefers the name, then the phone, then a dash.
    /// </summary>
    public string CustomerLabel =>
        !string.IsNullOrWhiteSpace(CustomerName) ? CustomerName!
        : !string.IsNullOrWhiteSpace(CustomerPhone) ? CustomerPhone!
        : "—";

    /// <summary>Nomor telepon untuk list; sembunyi kalau nomornya sama dengan nama.</summary>
    public string PhoneLabel
    {
        get
        {
            // A blank phone hides the line, and so does a name that PhonesLookSame matches to the
            // phone.
            if (string.IsNullOrWhiteSpace(CustomerPhone)) return string.Empty;
            if (PhonesLookSame(CustomerName, CustomerPhone)) return string.Empty;
            return CustomerPhone!;
        }
    }

    public bool ShowPhone => !string.IsNullOrWhiteSpace(PhoneLabel);

    /// <summary>Baris kedua di kartu: sumber, metode, tanggal.</summary>
    public string SubLabel => SourceDisplay + ", " + MethodDisplay + ", " + DateLabel;

    public bool IsUnpaidStatus => StatusKey == "unpaid";

    public bool IsDownPayment => StatusKey == "dp";
    public bool IsPaidStatus => StatusKey == "paid";
    /// <summary>
    /// Two status keys both count as pending.
    /// </summary>
    public bool IsPendingStatus => StatusKey is "pending" or "pending_confirmation";

    /// <summary>
    /// Together with CanConfirm, this decides ShowAdminOnlyHint. The hint shows only for open
    /// statuses (unpaid, dp, pending, pending_confirmation) when the card has neither action.
    /// </summary>
    public bool HasSummaryUrl => !string.IsNullOrWhiteSpace(SummaryUrl);

    /// <summary>Baris tambahan hanya jika tidak ada aksi apa pun di kartu.</summary>
    public bool ShowAdminOnlyHint => !CanConfirm && !HasSummaryUrl &&
        StatusKey is "unpaid" or "dp" or "pending" or "pending_confirmation";

    public string SalesLabel =>
        !string.IsNullOrWhiteSpace(SalesName) ? SalesName! : "—";

    public string TotalLabel =>
        "Rp" + AmountTotal.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("id-ID"));

    /// <summary>
    /// The server label wins. Otherwise the raw method code is shown; only a null code becomes a
    /// dash.
    /// </summary>
    public string MethodDisplay =>
        !string.IsNullOrWhiteSpace(PaymentMethodLabel) ? PaymentMethodLabel!
        : (PaymentMethod ?? "—");

    /// <summary>Sumber dokumen untuk sub-label.</summary>
    public string SourceDisplay => SourceLabel ?? Source;

    /// <summary>
    /// Compares by digits when both sides have at least 8 digits. Equal digits match, and so does
    /// either digit string ending with the other, so a local and a prefixed number can match.
    /// Example: "0812 3456 7890" gives "081234567890", and "812-3456-7890" gives "81234567890"; the
    /// first ends with the second, so they match. With fewer digits, such as a name with no digits,
    /// it falls back to trimmed, case-insensitive text equality.
    /// </summary>
    static bool PhonesLookSame(string? name, string? phone)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(phone)) return false;
        var nd = Digits(name);
        var pd = Digits(phone);
        if (nd.Length < 8 || pd.Length < 8)
            return string.Equals(name.Trim(), phone.Trim(), StringComparison.OrdinalIgnoreCase);
        return nd == pd ||
               nd.EndsWith(pd, StringComparison.Ordinal) ||
               pd.EndsWith(nd, StringComparison.Ordinal);
    }

    /// <summary>
    /// char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
    /// </summary>
    internal static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());
}

public sealed class PaymentInboxConfirmResult
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// May be null, so callers check it before replacing a list entry.
    /// </summary>
    [JsonPropertyName("item")]
    public PaymentInboxListItem? Item { get; set; }
}

/// <summary>
/// Satu baris preview nama label (dari <c>customer_labels.nama_preview_lines</c>).
/// </summary>
public sealed class NamaPreviewLine
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [JsonPropertyName("font")]
    public string? Font { get; set; }

    [JsonPropertyName("size")]
    public int? Size { get; set; }

    [JsonPropertyName("bold")]
    public bool? Bold { get; set; }

    [JsonPropertyName("italic")]
    public bool? Italic { get; set; }

    /// <summary>
    /// Copies all five fields into a new instance, so edits to the copy leave the original
    /// unchanged.
    /// </summary>
    public NamaPreviewLine Clone() => new()
    {
        Text = Text,
        Font = Font,
        Size = Size,
        Bold = Bold,
        Italic = Italic,
    };

    /// <summary>
    /// Trims the text and turns a null text into an empty string. The style values pass through
    /// unchanged.
    /// </summary>
    public static NamaPreviewLine FromText(string text, string? font = null, int? size = null, bool? bold = null, bool? italic = null) =>
        new()
        {
            Text = text?.Trim() ?? "",
            Font = font,
            Size = size,
            Bold = bold,
            Italic = italic,
        };
}

/// <summary>
/// Terima array string lama + array objek {text, font, size, bold, italic}.
/// </summary>
public sealed class NamaPreviewLinesConverter : JsonConverter<List<NamaPreviewLine>?>
{
    /// <summary>
    /// Expects the reader at the array start and walks the elements until EndArray. String elements
    /// become unstyled lines, object elements may carry styles, and any other element is skipped.
    /// </summary>
    public override List<NamaPreviewLine>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException("nama_preview_lines harus array.");

        var list = new List<NamaPreviewLine>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray) break;

            if (reader.TokenType == JsonTokenType.String)
            {
                // Blank strings are dropped instead of becoming empty lines.
                var t = reader.GetString()?.Trim() ?? "";
                if (t.Length > 0)
                    list.Add(NamaPreviewLine.FromText(t));
                continue;
            }

            if (reader.TokenType == JsonTokenType.StartObject)
            {
                // ParseValue consumes the whole object and leaves the reader on its EndObject, so
                // the next Read moves to the following element.
                using var doc = JsonDocument.ParseValue(ref reader);
                var el = doc.RootElement;
                // "text" takes precedence. "value" is read only when "text" is absent, so an empty
                // "text" drops the line even if "value" has content.
                var text = el.TryGetProperty("text", out var tEl)
                    ? tEl.GetString()?.Trim() ?? ""
                    : el.TryGetProperty("value", out var vEl)
                    ? vEl.GetString()?.Trim() ?? ""
                    : "";
                if (text.Length == 0)
                    continue;

                var line = NamaPreviewLine.FromText(text);
                // Each style is kept only when its JSON kind fits. A size that is not a whole
                // Int32, such as 12.5, is left null.
                if (el.TryGetProperty("font", out var fEl) && fEl.ValueKind == JsonValueKind.String)
                    line.Font = fEl.GetString();
                if (el.TryGetProperty("size", out var szEl) && szEl.TryGetInt32(out var sz))
                    line.Size = sz;
                if (el.TryGetProperty("bold", out var bEl) &&
                    (bEl.ValueKind is JsonValueKind.True or JsonValueKind.False))
                    line.Bold = bEl.GetBoolean();
                if (el.TryGetProperty("italic", out var iEl) &&
                    (iEl.ValueKind is JsonValueKind.True or JsonValueKind.False))
                    line.Italic = iEl.GetBoolean();
                list.Add(line);
                continue;
            }

            // Skip also steps over nested arrays, leaving the reader on their closing token.
            reader.Skip();
        }

        // An empty array, or one whose entries were all blank, reads back as null rather than an
        // empty list.
        if (list.Count == 0) return null;
        return list;
    }

    /// <summary>
    /// Always writes the object form with "text". Font, size, bold and italic are written only when
    /// set, and a blank font is omitted. Older string arrays are therefore rewritten as objects.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, List<NamaPreviewLine>? value, JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (var line in value)
        {
            writer.WriteStartObject();
            writer.WriteString("text", line.Text ?? "");
            if (!string.IsNullOrWhiteSpace(line.Font))
                writer.WriteString("font", line.Font);
            if (line.Size is { } sz)
                writer.WriteNumber("size", sz);
            if (line.Bold is { } b)
                writer.WriteBoolean("bold", b);
            if (line.Italic is { } i)
                writer.WriteBoolean("italic", i);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
}
