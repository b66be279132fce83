/*
 * Response shapes for two admin screens: a list of monitoring findings and a list of product
 * mockup downloads. Each response wraps a single list that starts empty when its key is missing,
 * and the fields map to snake_case keys.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

// ---------------------------------------------------------------- Monitoring admin

public sealed class AdminMonitoringResponse
{
    [JsonPropertyName("findings")]
    public List<AdminMonitoringFinding> Findings { get; set; } = new();
}

public sealed class AdminMonitoringFinding
{
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;

    /// <summary>
    /// An integer id read as sent; Kind beside it stays free-form text.
    /// </summary>
    [JsonPropertyName("record_id")]
    public int RecordId { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("detail")]
    public string? Detail { get; set; }

    [JsonPropertyName("time_label")]
    public string? TimeLabel { get; set; }
}

// ---------------------------------------------------------------- Unduh mockup produk

public sealed class ProductMockupListResponse
{
    [JsonPropertyName("items")]
    public List<ProductMockupItem> Items { get; set; } = new();
}

public sealed class ProductMockupItem
{
    [JsonPropertyName("product_name")]
    public string ProductName { get; set; } = string.Empty;

    /// <summary>
    /// Never null (empty by default), while FileName below may be null.
    /// </summary>
    [JsonPropertyName("mockup_url")]
    public string MockupUrl { get; set; } = string.Empty;

    [JsonPropertyName("file_name")]
    public string? FileName { get; set; }
}
