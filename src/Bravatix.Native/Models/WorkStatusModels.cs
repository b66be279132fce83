/*
 * Models the work-status page: a paged list of order items with counts, sales filter options and a
 * module on/off flag. Each item carries a timeline of steps plus product and service lines. Items
 * also expose WPF display values computed on every read: a card title, a meta line, a local entry
 * date for grouping by day, Visibility values for the catalog sections, and frozen brushes picked
 * from the tone string. BuildStepRows flattens the timeline into rows in a fixed order with
 * per-state colours, and WorkStatusDayGroup holds items under a date header.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace Bravatix.Native.Models;

/// <summary>Halaman status pekerjaan (<c>work-status</c>).</summary>
public sealed class WorkStatusResponse
{
    [JsonPropertyName("items")]
    public List<WorkStatusItem> Items { get; set; } = new();

    [JsonPropertyName("counts")]
    public WorkStatusCounts Counts { get; set; } = new();

    [JsonPropertyName("page")]
    public int Page { get; set; } = 1;

    [JsonPropertyName("last_page")]
    public int LastPage { get; set; } = 1;

    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("sales_filter")]
    public int? SalesFilter { get; set; }

    [JsonPropertyName("sales_options")]
    public List<SpkSalesOption> SalesOptions { get; set; } = new();

    [JsonPropertyName("can_toggle_module")]
    public bool CanToggleModule { get; set; }

    /// <summary>
    /// ModuleEnabled defaults to true, so a response without the key reads as enabled.
    /// CanToggleModule defaults to false.
    /// </summary>
    [JsonPropertyName("module_enabled")]
    public bool ModuleEnabled { get; set; } = true;
}

public sealed class WorkStatusModuleToggleResponse
{
    [JsonPropertyName("module_enabled")]
    public bool ModuleEnabled { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// <summary>Satu tahap di timeline: state done / current / pending / skipped.</summary>
public sealed class WorkStatusStep
{
    /// <summary>
    /// Defaults to "pending". StateLabel maps any unrecognised state to the same waiting label as
    /// pending.
    /// </summary>
    [JsonPropertyName("state")]
    public string State { get; set; } = "pending";

    [JsonPropertyName("tone")]
    public string? Tone { get; set; }

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("detail")]
    public string? Detail { get; set; }

    [JsonPropertyName("handler_name")]
    public string? HandlerName { get; set; }

    [JsonPropertyName("at")]
    public DateTimeOffset? At { get; set; }

    [JsonIgnore]
    public string StateLabel => State switch
    {
        "done" => "Selesai",
        "current" => "Berjalan",
        "skipped" => "Dilewati",
        _ => "Menunggu",
    };
}

/// <summary>Baris produk / jasa dalam detail pesanan.</summary>
public sealed class WorkStatusCatalogLine
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public string? Size { get; set; }

    [JsonPropertyName("qty")]
    public decimal Qty { get; set; }

    public override string ToString()
    {
        // A whole quantity prints through a long cast with no decimals; any other prints with up
        // to two decimals. Invariant culture keeps a dot separator. For example, 3.00 gives "Kaos
        // (XL) ×3", and 1.257 gives "1.26".
        var qty = Qty == Math.Truncate(Qty)
            ? ((long)Qty).ToString(CultureInfo.InvariantCulture)
            : Qty.ToString("0.##", CultureInfo.InvariantCulture);
        var size = string.IsNullOrWhiteSpace(Size) ? string.Empty : $" ({Size})";
        return $"{Name}{size} ×{qty}";
    }
}

public sealed class WorkStatusItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("sale_id")]
    public int? SaleId { get; set; }

    [JsonPropertyName("spk_number")]
    public string? SpkNumber { get; set; }

    [JsonPropertyName("invoice_number")]
    public string? InvoiceNumber { get; set; }

    [JsonPropertyName("customer_name")]
    public string? CustomerName { get; set; }

    [JsonPropertyName("sales_name")]
    public string? SalesName { get; set; }

    [JsonPropertyName("current_label")]
    public string? CurrentLabel { get; set; }

    [JsonPropertyName("current_tone")]
    public string? CurrentTone { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("entry_date")]
    public string? EntryDateRaw { get; set; }

    [JsonPropertyName("timeline")]
    public WorkStatusTimeline Timeline { get; set; } = new();

    [JsonPropertyName("produk")]
    public List<WorkStatusCatalogLine> Produk { get; set; } = new();

    [JsonPropertyName("jasa")]
    public List<WorkStatusCatalogLine> Jasa { get; set; } = new();

    /// <summary>
    /// Falls back from invoice number to SpkNumber, then to the id. For example, Id 42 with neither
    /// number gives "#42".
    /// </summary>
    [JsonIgnore]
    public string CardTitle =>
        !string.IsNullOrWhiteSpace(InvoiceNumber) ? InvoiceNumber!
        : !string.IsNullOrWhiteSpace(SpkNumber) ? SpkNumber!
        : $"#{Id}";

    [JsonIgnore]
    public string DetailMetaLabel
    {
        get
        {
            var parts = new List<string>();
            // SpkNumber is left out when it already serves as CardTitle, which happens when there
            // is no invoice number. This keeps it from showing twice.
            if (!string.IsNullOrWhiteSpace(SpkNumber) && SpkNumber != CardTitle) parts.Add(SpkNumber!);
            if (!string.IsNullOrWhiteSpace(CustomerName)) parts.Add(CustomerName!);
            if (!string.IsNullOrWhiteSpace(SalesName)) parts.Add("Sales: " + SalesName);
            // The timestamp is converted to local time and formatted with Indonesian month names.
            // The parts are joined with ", ", and the result is an empty string when every part is
            // missing.
            if (CreatedAt is { } at) parts.Add(at.ToLocalTime().ToString("d MMM yyyy HH:mm", CultureInfo.GetCultureInfo("id-ID")));
            return string.Join(", ", parts);
        }
    }

    /// <summary>Tanggal masuk (lokal) untuk pengelompokan per hari; MinValue bila tidak ada.</summary>
    [JsonIgnore]
    public DateTime EntryDate
    {
        get
        {
            // The raw entry date is parsed with invariant culture and taken as local time, then
            // truncated to the day. If it is missing or unparseable, the local date of CreatedAt
            // is used. If that is also null, the result is DateTime.MinValue, so every undated
            // item falls into one shared group.
            if (!string.IsNullOrWhiteSpace(EntryDateRaw) &&
                DateTime.TryParse(EntryDateRaw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d))
                return d.Date;
            return CreatedAt?.ToLocalTime().Date ?? DateTime.MinValue;
        }
    }

    [JsonIgnore]
    public Visibility ProdukVisibility => Produk.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    [JsonIgnore]
    public Visibility JasaVisibility => Jasa.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    [JsonIgnore]
    public Visibility CatalogVisibility => Produk.Count + Jasa.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Each read calls ToneBrushes again, so the background and foreground getters each build a new
    /// pair of frozen brushes.
    /// </summary>
    [JsonIgnore]
    public Brush CurrentBadgeBackground => ToneBrushes(CurrentTone).Background;

    [JsonIgnore]
    public Brush CurrentBadgeForeground => ToneBrushes(CurrentTone).Foreground;

    /// <summary>
    /// A null or unlisted tone falls to the last pair. Every item therefore always gets a badge
    /// colour.
    /// </summary>
    private static (Brush Background, Brush Foreground) ToneBrushes(string? tone) => tone switch
    {
        "amber" => (Solid(0xFE, 0xF3, 0xC7), Solid(0xB4, 0x53, 0x09)),
        "red" => (Solid(0xFE, 0xE2, 0xE2), Solid(0xB9, 0x1C, 0x1C)),
        "emerald" => (Solid(0xD1, 0xFA, 0xE5), Solid(0x04, 0x78, 0x57)),
        "slate" => (Solid(0xF1, 0xF5, 0xF9), Solid(0x47, 0x55, 0x69)),
        _ => (Solid(0xE0, 0xF2, 0xFE), Solid(0x03, 0x69, 0xA1)),
    };

    private static SolidColorBrush Solid(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush immutable, so WPF can skip change tracking on it and it can be
        // used from threads other than the one that created it.
        brush.Freeze();
        return brush;
    }

    /// <summary>Baris rincian per tahap (tahap yang dilewati tidak ditampilkan).</summary>
    public List<WorkStatusStepRow> BuildStepRows()
    {
        var culture = CultureInfo.GetCultureInfo("id-ID");
        // Rows follow this array order regardless of timestamps: sales, then the warehouse and
        // design steps from Timeline.Parallel, then production, completion and shipping.
        var steps = new (string Label, WorkStatusStep Step)[]
        {
            ("Sales", Timeline.Sales),
            ("Logistik-Gudang", Timeline.Parallel.Warehouse),
            ("Desain", Timeline.Parallel.Design),
            ("Produksi", Timeline.Production),
            ("Selesai", Timeline.Complete),
            ("Logistik-Pengiriman", Timeline.Shipping),
        };

        var rows = new List<WorkStatusStepRow>();
        foreach (var (label, step) in steps)
        {
            // Skipped steps produce no row. Any state other than done or current, including
            // unknown values, gets the neutral colours.
            if (step.State == "skipped") continue;
            var (bg, fg, border) = step.State switch
            {
                "done" => (Solid(0xEC, 0xFD, 0xF5), Solid(0x06, 0x5F, 0x46), Solid(0xA7, 0xF3, 0xD0)),
                "current" => (Solid(0xF0, 0xF9, 0xFF), Solid(0x0C, 0x4A, 0x6E), Solid(0xBA, 0xE6, 0xFD)),
                _ => (Solid(0xFF, 0xFF, 0xFF), Solid(0x37, 0x41, 0x51), Solid(0xE5, 0xE7, 0xEB)),
            };
            // A non-blank label from the step overrides the fixed label. A blank handler shows a
            // placeholder, and a missing At gives an empty time label.
            rows.Add(new WorkStatusStepRow
            {
                Label = string.IsNullOrWhiteSpace(step.Label) ? label : step.Label!,
                Detail = step.Detail ?? string.Empty,
                HandlerName = string.IsNullOrWhiteSpace(step.HandlerName) ? "Belum ada" : step.HandlerName!,
                AtLabel = step.At?.ToLocalTime().ToString("d MMM yyyy HH:mm", culture) ?? string.Empty,
                StateLabel = step.StateLabel,
                RowBackground = bg,
                RowForeground = fg,
                RowBorder = border,
            });
        }

        return rows;
    }
}

/// <summary>Kelompok kartu per tanggal masuk.</summary>
public sealed class WorkStatusDayGroup
{
    public string Header { get; set; } = string.Empty;
    public string CountLabel { get; set; } = string.Empty;
    public List<WorkStatusItem> Items { get; set; } = new();
}
