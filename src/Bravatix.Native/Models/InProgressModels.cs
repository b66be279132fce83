using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class ProductionWorkActions
{
    [JsonPropertyName("can_complete_press")] public bool CanCompletePress { get; set; }
    [JsonPropertyName("can_complete_mesin")] public bool CanCompleteMesin { get; set; }
    [JsonPropertyName("can_complete_cetak")] public bool CanCompleteCetak { get; set; }
}

public sealed class DesignerQueuePage
{
    [JsonPropertyName("tab")] public string Tab { get; set; }
    [JsonPropertyName("stats")] public DesignerQueueStats Stats { get; set; } = new();
    /// <summary>
    /// The initializer leaves an empty list when the key is absent. An explicit JSON null still
    /// replaces it with null.
    /// </summary>
    [JsonPropertyName("items")] public List<QueueGroupItem> Items { get; set; } = [];
    [JsonPropertyName("count")] public int Count { get; set; }
}

public sealed class DesignerQueueStats
{
    [JsonPropertyName("queue")] public int Queue { get; set; }
    [JsonPropertyName("job_in_progress")] public int JobInProgress { get; set; }
    [JsonPropertyName("completed_job_today")] public int CompletedJobToday { get; set; }
    [JsonPropertyName("layout_pending")] public int LayoutPending { get; set; }
    [JsonPropertyName("layout_open_strips")] public int LayoutOpenStrips { get; set; }
    [JsonPropertyName("layout_in_progress")] public int LayoutInProgress { get; set; }
    [JsonPropertyName("completed_layout_today")] public int CompletedLayoutToday { get; set; }
}

public sealed class DesignerLayoutStats
{
    [JsonPropertyName("layout_pending")] public int LayoutPending { get; set; }
    [JsonPropertyName("layout_open_strips")] public int LayoutOpenStrips { get; set; }
    [JsonPropertyName("layout_in_progress")] public int LayoutInProgress { get; set; }
    [JsonPropertyName("in_progress")] public int InProgress { get; set; }
    [JsonPropertyName("completed_layout_today")] public int CompletedLayoutToday { get; set; }
}

public sealed class DtfStripItem
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("strip_number")] public string StripNumber { get; set; } = string.Empty;
    [JsonPropertyName("status")] public string Status { get; set; }
    [JsonPropertyName("job_count")] public int JobCount { get; set; }
    [JsonPropertyName("invoice_count_label")] public string? InvoiceCountLabel { get; set; }
    [JsonPropertyName("invoice_summary")] public string? InvoiceSummary { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
    [JsonPropertyName("created_at_label")] public string? CreatedAtLabel { get; set; }
    [JsonPropertyName("designer")] public string? Designer { get; set; }
    [JsonPropertyName("layout_file_name")] public string? LayoutFileName { get; set; }
    [JsonPropertyName("has_layout_file")] public bool HasLayoutFile { get; set; }
    [JsonPropertyName("layout_file_url")] public string? LayoutFileUrl { get; set; }
    [JsonPropertyName("layout_method")] public string? LayoutMethod { get; set; }
    [JsonPropertyName("layout_width_cm")] public int? LayoutWidthCm { get; set; }
    [JsonPropertyName("layout_length_cm")] public int? LayoutLengthCm { get; set; }
    [JsonPropertyName("print_runs_target")] public int? PrintRunsTarget { get; set; }
    [JsonPropertyName("is_ready")] public bool IsReady { get; set; }
    [JsonPropertyName("is_queued")] public bool IsQueued { get; set; }
    [JsonPropertyName("layout_assets")] public List<DtfStripLayoutAsset> LayoutAssets { get; set; } = [];
    [JsonPropertyName("suggested_layout_file_name")] public string? SuggestedLayoutFileName { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
    [JsonPropertyName("layout_placements")] public DtfStripPlacements? LayoutPlacements { get; set; }

    public string DisplayTitle => StripNumber;

    /// <summary>
    /// A whitespace-only summary is treated as missing. It falls back to the count label, then to
    /// "{JobCount} job".
    /// </summary>
    public string DisplayDetail
        => string.IsNullOrWhiteSpace(InvoiceSummary)
            ? InvoiceCountLabel ?? $"{JobCount} job"
            : InvoiceSummary!;

    /// <summary>
    /// The count label always comes first. "belum ada invoice" is added only when there is no
    /// summary and the job count is zero. With no label and zero jobs this gives "0 invoice di
    /// strip, belum ada invoice".
    /// </summary>
    public string SubtitleLine
    {
        get
        {
            var parts = new List<string>
            {
                InvoiceCountLabel ?? $"{JobCount} invoice di strip",
            };
            if (!string.IsNullOrWhiteSpace(InvoiceSummary))
            {
                parts.Add(InvoiceSummary!);
            }
            else if (JobCount == 0)
            {
                parts.Add("belum ada invoice");
            }

            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Yields an empty string rather than null when there is no label.
    /// </summary>
    public string CreatedLine
        => !string.IsNullOrWhiteSpace(CreatedAtLabel) ? $"Dibuat {CreatedAtLabel}" : string.Empty;
}

/// <summary>
/// Keys here are camelCase, unlike the snake_case keys elsewhere. Absent keys keep version 1, 300
/// dpi and a 58 cm width. At 300 dpi, 58 cm is about 6850 pixels (58 / 2.54 × 300).
/// </summary>
public sealed class DtfStripPlacements
{
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("dpi")] public int Dpi { get; set; } = 300;
    [JsonPropertyName("widthCm")] public decimal WidthCm { get; set; } = 58;
    [JsonPropertyName("lengthCm")] public decimal LengthCm { get; set; }
    [JsonPropertyName("items")] public List<DtfStripPlacementItem> Items { get; set; } = [];
    [JsonPropertyName("nameStyles")] public Dictionary<string, DtfNamePrintStyle> NameStyles { get; set; } = [];
}

public sealed class DtfNamePrintStyle
{
    [JsonPropertyName("fontFamily")] public string FontFamily { get; set; } = "";
    [JsonPropertyName("color")] public string Color { get; set; } = "#FFFFFF";
    [JsonPropertyName("widthCm")] public decimal WidthCm { get; set; }
    [JsonPropertyName("heightCm")] public decimal HeightCm { get; set; }

    /// <summary>
    /// Both sides must be at least 0.3 cm. Color defaults to white when the key is absent, so
    /// usually only the font and size decide this.
    /// </summary>
    public bool IsComplete
        => !string.IsNullOrWhiteSpace(FontFamily)
            && !string.IsNullOrWhiteSpace(Color)
            && WidthCm >= 0.3m
            && HeightCm >= 0.3m;
}

public sealed class DtfStripPlacementItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("jobId")] public int JobId { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("xCm")] public decimal XCm { get; set; }
    [JsonPropertyName("yCm")] public decimal YCm { get; set; }
    /// <summary>
    /// A placement without size or quantity keys starts at 10 × 8 cm with quantity 1.
    /// </summary>
    [JsonPropertyName("widthCm")] public decimal WidthCm { get; set; } = 10;
    [JsonPropertyName("heightCm")] public decimal HeightCm { get; set; } = 8;
    [JsonPropertyName("rotation")] public decimal Rotation { get; set; }
    [JsonPropertyName("quantity")] public decimal Quantity { get; set; } = 1;
    [JsonPropertyName("printName")] public string? PrintName { get; set; }
    [JsonPropertyName("fontFamily")] public string? FontFamily { get; set; }
    [JsonPropertyName("color")] public string? Color { get; set; }
}

public sealed class DtfStripLayoutAsset
{
    [JsonPropertyName("job_id")] public int JobId { get; set; }
    [JsonPropertyName("label")] public string Label { get; set; }
    [JsonPropertyName("quantity")] public decimal Quantity { get; set; }
    [JsonPropertyName("has_image")] public bool HasImage { get; set; }
    [JsonPropertyName("image_url")] public string? ImageUrl { get; set; }
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("print_names")] public List<string> PrintNames { get; set; } = [];
    [JsonPropertyName("name_roster")] public List<NameRosterRow> NameRoster { get; set; } = [];

    /// <summary>
    /// Either a non-empty name list or a kind of "name" in any letter case marks a name print. A
    /// null kind alone gives false.
    /// </summary>
    public bool IsNamePrint
        => PrintNames.Count > 0 || string.Equals(Kind, "name", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A non-empty name list sets the count. Otherwise the quantity is used, with zero or negative
    /// treated as 1. Math.Round rounds halves to even, so 2.6 gives 3, 2.5 gives 2, and 0.4 gives
    /// 0, which the floor of 1 raises back to 1.
    /// </summary>
    public int TargetCount
        => PrintNames.Count > 0 ? PrintNames.Count : Math.Max(1, (int)Math.Round(Quantity > 0 ? Quantity : 1));

    /// <summary>
    /// A roster row counts only when it is flagged as having a file and also carries a non-blank
    /// URL. An empty roster gives false.
    /// </summary>
    public bool HasNameFiles
        => NameRoster.Any(r => r.HasFile && !string.IsNullOrWhiteSpace(r.FileUrl));
}

public sealed class DtfStripDetailResponse
{
    /// <summary>
    /// This has no initializer, unlike Strip and the lists, so it is null when the key is absent.
    /// </summary>
    [JsonPropertyName("stats")] public DesignerLayoutStats Stats { get; set; }
    [JsonPropertyName("strip")] public DtfStripItem Strip { get; set; } = new();
    [JsonPropertyName("strip_groups")] public List<DtfStripGroup> StripGroups { get; set; } = [];
    [JsonPropertyName("eligible_groups")] public List<DtfStripGroup> EligibleGroups { get; set; } = [];
    [JsonPropertyName("suggested_layout_file_name")] public string? SuggestedLayoutFileName { get; set; }
}

public sealed class DtfStripGroup
{
    [JsonPropertyName("spk_id")] public int SpkId { get; set; }
    [JsonPropertyName("invoice")] public string Invoice { get; set; } = string.Empty;
    [JsonPropertyName("customer")] public string Customer { get; set; } = string.Empty;
    [JsonPropertyName("services_label")] public string? ServicesLabel { get; set; }
    [JsonPropertyName("file_count")] public int FileCount { get; set; }
    [JsonPropertyName("corel_job_ids")] public List<int> CorelJobIds { get; set; } = [];
    [JsonPropertyName("entry_job_id")] public int? EntryJobId { get; set; }
    [JsonPropertyName("has_corel")] public bool HasCorel { get; set; }
    [JsonPropertyName("jobs")] public List<DtfStripGroupJob> Jobs { get; set; } = [];
}
