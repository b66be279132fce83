/*
 * Bug report list and detail shapes read from the server through snake_case JsonPropertyName keys.
 * The list holds BugReportSummary rows plus a CanManage flag. The detail type repeats the
 * summary's id, public code, title and status label, and adds the body, reporter and time text,
 * attachments, activity lines and its own CanManage flag.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class BugReportListResponse
{
    [JsonPropertyName("items")]
    public List<BugReportSummary> Items { get; set; } = new();

    /// <summary>
    /// False unless the server sends true.
    /// </summary>
    [JsonPropertyName("can_manage")]
    public bool CanManage { get; set; }
}

public sealed class BugReportSummary
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("public_code")]
    public string PublicCode { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("status_label")]
    public string? StatusLabel { get; set; }
}

public sealed class BugReportDetail
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("public_code")]
    public string PublicCode { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("body")]
    public string Body { get; set; } = string.Empty;

    [JsonPropertyName("location")]
    public string? Location { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("status_label")]
    public string? StatusLabel { get; set; }

    [JsonPropertyName("reporter_name")]
    public string? ReporterName { get; set; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }

    /// <summary>
    /// Ready-made relative-time text from the server, nullable.
    /// </summary>
    [JsonPropertyName("updated_ago")]
    public string? UpdatedAgo { get; set; }

    [JsonPropertyName("can_manage")]
    public bool CanManage { get; set; }

    [JsonPropertyName("attachments")]
    public List<BugReportAttachment> Attachments { get; set; } = new();

    /// <summary>
    /// Plain text lines, empty when absent.
    /// </summary>
    [JsonPropertyName("activities")]
    public List<string> Activities { get; set; } = new();
}

public sealed class BugReportAttachment
{
    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    /// <summary>
    /// Empty by default, while Kind stays nullable.
    /// </summary>
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("original_name")]
    public string OriginalName { get; set; } = string.Empty;
}
